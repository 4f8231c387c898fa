/*
 * Settings record for the server address, send and ping timers, service ports, default scale
 * receive port, and license and trial state. ScaleCommDataContext reads the first row as
 * DefaultConfiguration and creates one with defaults when the table is empty; each new Scale takes
 * its RxPortNumber from ScaleRxPortDefault.
 */
using ScaleComm.DataContext.Enumerations;
using System;
using System.ComponentModel.DataAnnotations;

namespace ScaleComm.DataContext
{
	public class Configuration  
	{
		public Configuration()
		{

		}

		#region columns

		public virtual int Id { get; set; }

		[Timestamp]
		public virtual byte[] RowVersion { get; set; }
		public virtual DateTime TimeCreated { get; set; }
		public virtual DateTime TimeModified { get; set; }


		public virtual string Title { get; set; }

		public virtual string ServerIpAddress { get; set; }

		public virtual bool SendTimerEnabled { get; set; }

		public virtual int SendTimerIntervalSeconds { get; set; }

		public virtual int SendMaxRetryCount { get; set; }

		/// <summary>
		/// Kept as text; the default row stores "0".
		/// </summary>
		public virtual string TrialDays { get; set; }

		public virtual string LicenseSerial { get; set; }

		public virtual string IsActivated { get; set; }

		public virtual LicenseType License { get; set; }

		public virtual TrialStatus TrialStat { get; set; }

		public virtual int ScaleRxPortDefault { get; set; }

		public virtual int WcfServicePort { get; set; }

		public virtual int RestServicePort { get; set; }

		public virtual bool PingTimerEnabled { get; set; }

		public virtual int PingTimerIntervalSeconds { get; set; }
		#endregion
	}
}
