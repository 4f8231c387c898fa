/*
 * Wraps one ScaleCommDataContext with a connection flag, a save that reports failure as false
 * instead of throwing, and a Dispose that closes and releases the context. Callers read
 * IsDatabaseConnected after construction and dispose the wrapper when done.
 */
using ScaleComm.DataContext;
using System;

namespace ScaleComm.WcfService.Business
{
    public class ScaleCommDB : IDisposable
    {
        public bool IsDatabaseConnected { get; private set; }
        public ScaleCommDataContext Context { get; private set; }

        public ScaleCommDB()
        {
            try
            {
                Context = new ScaleCommDataContext();
                IsDatabaseConnected = Context.IsContextInitialized;
            }
            catch (Exception)
            {
                IsDatabaseConnected = false;
            }

            // An open connection sets the flag even when IsContextInitialized was false; if the
            // context constructor threw, Context stays null and this check is skipped.
            if (Context != null && Context.Database.Connection.State == System.Data.ConnectionState.Open)
            {
                IsDatabaseConnected = true;
            }
        }

        public bool SaveChanges()
        {
            try
            {
                Context.SaveChanges();
            }
            catch (Exception)
            {
                // Any exception from saving is swallowed and reported only as false.
                return false;
            }

            return true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Closes the connection if it is open, then releases the context.
            if (Context != null)
            {
                try
                {
                    if (Context.Database.Connection.State != System.Data.ConnectionState.Closed)
                        Context.Database.Connection.Close();
                    Context.Dispose();
                    // Context is cleared only when Close and Dispose succeed, because a failure
                    // skips this line.
                    Context = null;
                }
                catch (Exception)
                {
                }
                // Runs whenever a context existed, even if closing or disposing it threw.
                GC.Collect();
            }
        }

        #endregion
    }
}
