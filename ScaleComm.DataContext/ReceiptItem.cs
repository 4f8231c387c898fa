/*
 * Receipt line entity linking one Item to one SalesReceipt with quantity, unit price and total;
 * Seed's Sp_InsertReceiptItem inserts these same columns by name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class ReceiptItem  
	{
		#region ctor

		public ReceiptItem()
		{
		}

		#endregion

		#region columns

		public int Id { get; set; }

		public virtual DateTime TimeCreated { get; set; }

		public virtual DateTime TimeModified { get; set; }

		#endregion

		#region relations
		public virtual Item Item { get; set; }

		public virtual double Quantity { get; set; }

		public virtual double UnitPrice { get; set; }

		/// <summary>
		/// Stored as given; nothing here derives it from Quantity and UnitPrice.
		/// </summary>
		public virtual double TotalPrice { get; set; }

		public virtual SalesReceipt SalesReceipt { get; set; }
		#endregion
	}
}
