/*
 * Receipt entity for one sale on a Scale, holding server and scale sale times, receipt number,
 * total, discounts, a read flag and its lines. Seed's Sp_Insertsalesreceipt inserts these columns
 * by name except ReceiptBarcode, so renaming one needs that SQL changed too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class SalesReceipt
	{
		#region ctor

		public SalesReceipt()
		{
			// An empty line set lets lines be added before the receipt is saved.
			ReceiptItems = new HashSet<ReceiptItem>();  
		}

		#endregion

		#region columns

		public int Id { get; set; }

		public virtual DateTime TimeCreated { get; set; }

		public virtual DateTime TimeModified { get; set; }

		public virtual DateTime ServerSalesTime { get; set; } 

		public virtual DateTime ScaleSalesTime { get; set; }

		public virtual int ReceiptNumber { get; set; }
		#endregion

		#region relations

		public virtual Scale Scale { get; set; } 

		public virtual double Total { get; set; }

		public virtual double DicountPercent { get; set; }

		public virtual double DicountAmount { get; set; }

		public virtual bool IsRead { get; set; }

		public virtual string ReceiptBarcode { get; set; }

		public virtual ICollection<ReceiptItem> ReceiptItems { get; set; }
		#endregion

	}
}
