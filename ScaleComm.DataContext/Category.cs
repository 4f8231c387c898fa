/*
 * Category entity with a unique Name of up to 50 characters and a unique Code, grouping Items.
 */
using ScaleComm.DataContext.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ScaleComm.DataContext
{
	public class Category  
	{
		public Category()
		{
			// Starting with an empty set lets callers add Items to a new Category without a null
			// check.
			Items = new HashSet<Item>();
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

		public virtual ICollection<Item> Items { get; set; }
		#endregion

	}
}
