/*
 * Base entity over SecurEntity with an Id key, concurrency row version and timestamps; the
 * constructor sets both times to the same current moment.
 */
using SecurEntityLib;
using System;
using System.ComponentModel.DataAnnotations;

namespace ScaleComm.DataContext
{
	public class BaseData:SecurEntity
	{
		#region columns

		public int Id { get; set; }

		#region base

		public BaseData()
		{
			TimeCreated = TimeModified = DateTime.Now;
		}
		#endregion

		[Timestamp]
		public virtual byte[] RowVersion { get; set; }
		public virtual DateTime TimeCreated { get; set; }
		public virtual DateTime TimeModified { get; set; }

		#endregion

		public override string GetPrimaryKeyPropertyName()
		{
			return "Id";
		}
	}
}
