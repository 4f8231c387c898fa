/*
 * Extends BaseData with required Code and Name, both protected so only subclasses can reach them.
 */
using System.ComponentModel.DataAnnotations;

namespace ScaleComm.DataContext.BaseTypes
{
	public class BaseBooth : BaseData
	{
		public BaseBooth()
		{

		}

		#region columns

		[Required]
		protected int Code { get; set; }

		[Required]
		protected string Name { get; set; }

		#endregion
	}
}
