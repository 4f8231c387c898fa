/*
 * Scale entity for one networked scale, unique by Code and by IPAddress, with transmit and receive
 * ports, brand, model, owning Booth, and linked items and receipts. Its constructor reads
 * ScaleCommDataContext.DefaultConfiguration, so the first Scale built may load or create the
 * configuration row in the database.
 */
using ScaleComm.DataContext.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class Scale 
	{
		#region ctor

		public Scale()
		{ 
			ScaleItems = new HashSet<ScaleItem>();
			SalesReceipts = new HashSet<SalesReceipt>();

			// Needs a non-null DefaultConfiguration; with the default row this gives 3000.
			RxPortNumber = ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault;

		}
		#endregion

		#region columns 

		public int Id { get; set; }

		[Timestamp]
		public virtual byte[] RowVersion { get; set; }
		public virtual DateTime TimeCreated { get; set; }
		public virtual DateTime TimeModified { get; set; }


		public virtual int Group { get; set; }

		public virtual int MasterAddress { get; set; }

		[Required]
		public virtual int TxPortNumber { get; set; }

		[Required]
		public virtual int RxPortNumber { get; set; }

		[Required]
		public virtual ScaleBrand Brand { get; set; }

		[Required]
		public virtual ScaleModel Model { get; set; }

		public virtual String Display { get; set; }

		[Required]
		[StringLength(15)]
		[Column(TypeName = "varchar")]
		[Index(IsUnique = true)]
		public virtual String IPAddress { get; set; }

		#region required

		[Required]
		[Index(IsUnique=true )]
		public virtual int Code { get; set; }

		[Required]
		public bool IsDeleted { get; set; }

		[Required]
		public int FromVendorNumber { get; set; }

		[Required]
		public int ToVendorNumber { get; set; } 

		#endregion

		#region not mapped

		/// <summary>
		/// Without a NotMapped attribute, EF maps these two public properties as columns like the
		/// rest.
		/// </summary>
		public bool IsConnected { get; set; }

		public DateTime? LastConnectionCheckTime { get; set; }

		#endregion
		#endregion

		#region relations

		public virtual ICollection<SalesReceipt> SalesReceipts { get; set; }

		public virtual ICollection<ScaleItem> ScaleItems { get; set; }

		public virtual Booth Booth { get; set; }
		#endregion

	}
}
