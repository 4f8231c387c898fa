/*
 * Enumerations stored as integers on entities; explicit values pin each stored number, so
 * reordering members leaves existing rows meaning the same.
 */
namespace ScaleComm.DataContext.Enumerations
{
	public enum TrialStatus
	{
		Initial =0,
		InProgress=1,
		Terminated=2
	}

	public enum RecieveStatus
	{
		Stored=0,
		RecievedByService=1
	}

	public enum SendStatus
	{
		Stored=0,
		Sent=1,
		Queued=2,
		Failed=3
	}

	public enum ScaleModel
	{
		Unknown = 0,
		Dibal_500RANGE_Tower = 1,
		Dibal_500RANGE_DoubleBody=2,
		Dibal_500RANGE_Flat=3
	}

	public enum ScaleBrand
	{
		Unknown = 0,
	    Dibal = 1,
	}

	public enum ItemType
	{
		Weighed=0,
		NonWeighed=1,
		PreWeighed=2
	}

	public enum LicenseType
	{ 
		Unregistered = 0,
		/// <summary>
		/// Implicitly 1, and User is 2.
		/// </summary>
		Developer,
		User
	}

}
