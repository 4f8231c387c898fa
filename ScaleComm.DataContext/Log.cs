/*
 * Log entity plus static helpers that store one Notification or Exception entry and report the
 * outcome as a bool. The message and exception overloads forward to the three-argument overload,
 * which opens its own ScaleCommDataContext, adds the entry with LogTime set to now, and saves.
 */
using System;
using SydaRen.CommonComponents.Helpers;

namespace ScaleComm.DataContext
{
	using System.ComponentModel.DataAnnotations;
	public class Log
	{
		#region ctor

		public Log()
		{

		}

		#endregion

		#region props
		public int Id { get; set; }

		public virtual DateTime? TimeCreated { get; set; }

		public virtual DateTime? TimeModified { get; set; }

		public virtual DateTime LogTime { get; set; }

		public virtual LogType CurrentLogType { get; set; }

		public virtual String Message { get; set; }

		#region enums
		public enum LogType
		{
			Notification,
			Exception
		}
		#endregion

		#endregion


		#region statics
		public static bool CreateLog(string message, ScaleCommDataContext context =null)
		{
			return CreateLog(LogType.Notification, message);
		}

		public static bool CreateLog(Exception ex, ScaleCommDataContext context = null)
		{
			return CreateLog(LogType.Exception, ex.GetFullMessage());
		}

		/// <summary>
		/// Writes only when no context is passed. It returns false if building the context or
		/// saving the entry throws.
		/// </summary>
		public static bool CreateLog(LogType type, string message , ScaleCommDataContext context = null)
		{
			try
			{
				if (context == null)
				{
					// The using disposes the context even on the early false return.
					using (context = new ScaleCommDataContext())
					{
						context.Logs.Add(new Log
						{
							CurrentLogType = type,
							LogTime = DateTime.Now,
							Message = message 
						});

						try
						{
							// The context's SaveChanges stamps TimeCreated and TimeModified, and
							// any failure arrives wrapped in EFException.
							context.SaveChanges();
						}
						catch (Exception)
						{
							return false;
						} 
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			// Reached after a successful save, and also when a caller-supplied context made the
			// method skip writing.
			return true;
		}
		#endregion

	}
}
