/*
 * Booth entity with a unique Name of up to 50 characters and a unique Code, owning the Scales that
 * reference it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class Booth
	{
		public Booth()
		{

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

		[Required]
		[Index(IsUnique = true)]
		public virtual int Code { get; set; }
		#endregion  

		#region relations

		/// <summary>
		/// Not virtual, so EF does not lazy-load it; it is filled only when loaded explicitly or
		/// eagerly.
		/// </summary>
		public ICollection<Scale> Scales { get; set; }

		#endregion


	}
}
