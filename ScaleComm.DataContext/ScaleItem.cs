/*
 * Link entity pairing one Item with one Scale, with a required batch number, direct key, send
 * status and retry count.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ScaleComm.DataContext.Enumerations;

namespace ScaleComm.DataContext
{
	public class ScaleItem 
	{
		#region ctor

		public ScaleItem()
		{
		}

		#endregion

		#region columns
		public int Id { get; set; }


		[Timestamp]
		public virtual byte[] RowVersion { get; set; }
		/// <summary>
		/// Nullable here, yet SaveChanges still fills both on add and TimeModified on update.
		/// </summary>
		public virtual DateTime? TimeCreated { get; set; }
		public virtual DateTime? TimeModified { get; set; }

		[Required]
		public virtual int BatchNumber { get; set; } 

		public virtual int DirectKey { get; set; }

		public virtual SendStatus SendStatus { get; set; }

		public  virtual int RetryCount { get; set; }
 
		#endregion
		#region relations

		public virtual Scale Scale { get; set; }
		
		public virtual Item Item { get; set; }

		#endregion


	}
}
