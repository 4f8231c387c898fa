/*
 * Item entity for a product with a unique Name and Code, price, item type, label and barcode
 * settings and optional dates. It reaches scales through ScaleItem rows and receipts through its
 * collections; the constructor starts both collections empty and places the item in the shared
 * DefaultCategory.
 */
using ScaleComm.DataContext.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class Item  
	{
		public Item()
		{
			SalesReceipt = new HashSet<SalesReceipt>();
			ScalesItems = new HashSet<ScaleItem>();

			// Reads the static ScaleCommDataContext.DefaultCategory; while that is null, new items
			// start without a category.
			Category = ScaleCommDataContext.DefaultCategory;
			ExpiryDate = null;
			ExtraDate = null;
		}

		#region columns

		public int Id { get; set; }

		[Timestamp]
		public virtual byte[] RowVersion { get; set; }
		public virtual DateTime TimeCreated { get; set; }
		public virtual DateTime TimeModified { get; set; }


		[Required]
		[StringLength(50)]
		[Index(IsUnique = true)]
		public virtual string Name { get; set; }

		[StringLength(50)]
		public virtual string Name2 { get; set; }

		public virtual int LabelFormat { get; set; }

		public virtual int EAN13Format { get; set; }

		public virtual string EANScanner { get; set; }
	
		[Required]
		public virtual double Price { get; set; }
	
		[Required]
		public virtual ItemType Type { get; set; }
	
		[Required]
		[Index(IsUnique = true)]
		public virtual int Code { get; set; }

		public virtual int DirectKey { get; set; }

		/// <summary>
		/// Nullable, so these columns accept NULL and both start empty.
		/// </summary>
		public virtual DateTime? ExpiryDate { get; set; }

		public virtual DateTime? ExtraDate { get; set; }

		public virtual int AlterPrice { get; set; }

		public virtual int Number { get; set; }

		public virtual int PriceFactor { get; set; }

		public virtual double OfferPrice { get; set; }

		public virtual int ProductDirectNumber { get; set; }

		public virtual double Tare { get; set; }

		public virtual int VatType { get; set; }
		#endregion  

		#region relations

		public virtual ICollection<SalesReceipt> SalesReceipt { get; set; }
		public virtual ICollection<ScaleItem> ScalesItems { get; set; }
		/// <summary>
		/// Virtual, so EF can lazy-load the category through a proxy.
		/// </summary>
		public virtual Category Category { get; set; }
		 
	 
		#endregion
	}
}
