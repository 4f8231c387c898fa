/*
 * Runs as a Windows service that, on start, creates a Sales object, checks its database connection
 * and starts it receiving. It then sets up two optional periodic timers and opens a
 * BasicHttpBinding WCF host and a REST host, each step only if every earlier one succeeded. The
 * timers call back into the same Sales object to ping scales and resend queued scale items, so
 * that object is shared for the service's lifetime. If any start step fails, Stop is called and
 * OnStop tears down whatever was created. Most status and error messages go to the database log
 * through the private CreateLog overloads.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using ScaleComm.DataContext;
using ScaleComm.WcfService;
using ScaleComm.WcfService.Business;
using System.Timers;
using System.Transactions;

namespace ScaleComm.WinService
{
    public class ScaleCommWinService : ServiceBase
    {
        #region Fields

        /// <summary>
        /// Stays null when SendTimerEnabled is false or timer setup was never reached; OnStop
        /// checks for null before stopping it.
        /// </summary>
        private System.Timers.Timer reSendTimer;
        /// <summary>
        /// Stays null when PingTimerEnabled is false, for the same reason as the resend timer.
        /// </summary>
        private System.Timers.Timer pingTimer;
        private Sales salesWrapper;
        private ServiceHost restServiceHost;
        private ServiceHost wcfServiceHost;

        #endregion

        #region Constructors

        public ScaleCommWinService()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        #region [Service]

        protected override void OnStart(string[] args)
        {
            // Chained with && below, so once one step returns false the later steps are skipped;
            // for example, a failed timer setup means neither host is opened.
            bool result = true;

            try
            {
                this.salesWrapper = new Sales();

                // Without a database connection nothing is started and the service stops itself.
                if (this.salesWrapper.IsDatabaseConnected)
                {
                    this.salesWrapper.StartRecieving();

                    result = result && this.InitializeTimers();
                    result = result && this.HostWcfService();
                    result = result && this.HostRESTService();
                }
                else
                {
                    CreateLog("Failed to connect to the Database");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                // Calls Log directly with the exception rather than the private overload, writing
                // it to the database log.
                Log.CreateLog(ex);
                result = false;
            }

            if (result)
            {
                CreateLog("ScaleComm Win Service Started.");
            }
            else
            {
                // ServiceBase.Stop runs OnStop, which stops any timers and closes or aborts any
                // hosts already created during this partial start.
                this.Stop();
            }
        }

        protected override void OnStop()
        {
            try
            {                
                if (this.reSendTimer != null)
                {
                    this.reSendTimer.Stop();
                }

                if (this.pingTimer != null)
                {
                    this.pingTimer.Stop();
                }

                // A host that failed to open is faulted and can only be aborted.
                if (this.wcfServiceHost != null)
                {
                    if (this.wcfServiceHost.State == CommunicationState.Faulted) this.wcfServiceHost.Abort();
                    else this.wcfServiceHost.Close();
                }

                if (this.restServiceHost != null)
                {
                    if (this.restServiceHost.State == CommunicationState.Faulted) this.restServiceHost.Abort();
                    else this.restServiceHost.Close();
                }

                // If the Sales constructor threw in OnStart, this field is null; the resulting
                // exception is caught and logged below.
                this.salesWrapper.StopRecieving();
            }
            catch (Exception ex)
            {
                // A failure here skips the remaining steps in the try, but the stopped message at
                // the end is still written.
                CreateLog(ex);
            }

            CreateLog("ScaleComm Win Service Stopped.");
        }

        #endregion

        #region [Timers]

        private bool InitializeTimers()
        {
            try
            {
                if (ScaleCommDataContext.DefaultConfiguration.PingTimerEnabled)
                {
                    this.pingTimer = new System.Timers.Timer();

                    this.pingTimer.Enabled = true;
                    this.pingTimer.AutoReset = true;

                    // Splits the configured total seconds into hours, minutes and seconds; for
                    // example, 3725 gives 1, 2 and 5, and the TimeSpan below turns these back into
                    // 3,725,000 ms.
                    int pingTimerIntervalHours = ScaleCommDataContext.DefaultConfiguration.PingTimerIntervalSeconds / 3600;
                    int pingTimerIntervalMinutes = (ScaleCommDataContext.DefaultConfiguration.PingTimerIntervalSeconds - (pingTimerIntervalHours * 3600)) / 60;
                    int pingTimerIntervalSeconds = (ScaleCommDataContext.DefaultConfiguration.PingTimerIntervalSeconds - ((pingTimerIntervalHours * 3600) + (pingTimerIntervalMinutes * 60))) % 60;

                    // Timer.Interval must be greater than zero, so a configured value of 0 throws
                    // ArgumentException, which the catch turns into a false return.
                    this.pingTimer.Interval = new TimeSpan(pingTimerIntervalHours, pingTimerIntervalMinutes, pingTimerIntervalSeconds).TotalMilliseconds;

                    this.pingTimer.Elapsed += new ElapsedEventHandler(pingTimer_Elapsed);
                    this.pingTimer.Start();
                }
            }
            catch (Exception)
            {
                CreateLog("Ping Timer Failed To Start");
                // Returning here also skips the resend timer setup, so a ping timer failure leaves
                // both timers unconfigured beyond this point.
                return false;
            }

            try
            {
                if (ScaleCommDataContext.DefaultConfiguration.SendTimerEnabled)
                {
                    this.reSendTimer = new System.Timers.Timer();

                    this.reSendTimer.Enabled = true;
                    this.reSendTimer.AutoReset = true;

                    // Same decomposition as the ping interval; the resulting interval equals
                    // SendTimerIntervalSeconds times 1000 ms.
                    int reSendTimerIntervalHours = ScaleCommDataContext.DefaultConfiguration.SendTimerIntervalSeconds / 3600;
                    int reSendTimerIntervalMinutes = (ScaleCommDataContext.DefaultConfiguration.SendTimerIntervalSeconds - (reSendTimerIntervalHours * 3600)) / 60;
                    int reSendTimerIntervalSeconds = (ScaleCommDataContext.DefaultConfiguration.SendTimerIntervalSeconds - ((reSendTimerIntervalHours * 3600) + (reSendTimerIntervalMinutes * 60))) % 60;

                    this.reSendTimer.Interval = new TimeSpan(reSendTimerIntervalHours, reSendTimerIntervalMinutes, reSendTimerIntervalSeconds).TotalMilliseconds;

                    this.reSendTimer.Elapsed += new ElapsedEventHandler(sendTimer_Elapsed);
                    this.reSendTimer.Start();
                }
            }
            catch (Exception)
            {
                CreateLog("Send Timer Failed To Start");
                return false;
            }

            return true;
        }

        #endregion

        #region [EventHandlers]

        private void pingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread each time the interval elapses, using the Sales object
            // created in OnStart.
            this.salesWrapper.PingScales();
        }

        private void sendTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Also a thread-pool callback on the shared Sales object; with AutoReset true it
            // repeats until OnStop stops the timer.
            this.salesWrapper.ResendQueuedScaleItems();
        }

        #endregion

        #region [HostService]

        private bool HostRESTService()
        {
            try
            {
                Uri restAddress = new Uri(string.Format("http://{0}:{1}/ScaleCommRESTService", ScaleCommDataContext.DefaultConfiguration.ServerIpAddress, ScaleCommDataContext.DefaultConfiguration.RestServicePort));

                this.restServiceHost = new WebServiceHost(typeof(ScaleCommRESTService), restAddress);
		        // An empty relative address places the web endpoint at the base address itself.
		        this.restServiceHost.AddServiceEndpoint(typeof(IScaleCommRESTService), new WebHttpBinding(), String.Empty);

                this.restServiceHost.Open();
                // Mono's channel listener leaves an uncompleted ambient transaction on the thread
                // that opens a host; the database work that follows must not join it.
                Transaction.Current = null;
            }
            catch (Exception ex)
            {
                CreateLog(ex);
                return false;
            }

            CreateLog("ScaleComm REST Service Started.");
            return true;
        }
        private bool HostWcfService()
        {
            try
            {
                // Closes any host left from a previous call before a new one replaces it; on the
                // first start the field is null.
                if (this.wcfServiceHost != null)
                {
                    this.wcfServiceHost.Close();
                }

                string baseAddress = String.Format("http://{0}:{1}/ScaleCommWCFService", ScaleCommDataContext.DefaultConfiguration.ServerIpAddress, ScaleCommDataContext.DefaultConfiguration.WcfServicePort);

                Uri[] baseAddresses = new Uri[] { new Uri(baseAddress) };

                this.wcfServiceHost = new ServiceHost(typeof(ScaleCommService), baseAddresses);

                ServiceMetadataBehavior smb = new ServiceMetadataBehavior();

                // The behavior is added without enabling HTTP GET, so metadata is reachable only
                // through the mex endpoint added below.
                this.wcfServiceHost.Description.Behaviors.Add(smb);

                var basicBinding = new BasicHttpBinding();

                this.wcfServiceHost.AddServiceEndpoint(typeof(IScaleCommService), basicBinding, baseAddress);
                // The relative address "mex" resolves against the base address, giving
                // .../ScaleCommWCFService/mex.
                this.wcfServiceHost.AddServiceEndpoint("IMetadataExchange", System.ServiceModel.Description.MetadataExchangeBindings.CreateMexHttpBinding(), "mex");

                this.wcfServiceHost.Open();
                // Cleared for the same reason as after opening the REST host.
                Transaction.Current = null;
            }
            catch (Exception ex)
            {
                CreateLog(ex);
                return false;
            }

            CreateLog("ScaleComm WCF Service Started.");
            return true;
        }

        #endregion

        #region [Private Methods]

        /// <summary>
        /// With the default of Both, the message is written to the database log as Notification.
        /// </summary>
        private void CreateLog(String message, LogMethod method = LogMethod.Both)
        {
            // The database branch is the one that calls Log here; Log.CreateLog receives the
            // message with type Notification.
            if (method == LogMethod.Both || method == LogMethod.Database)
            {
                Log.CreateLog(Log.LogType.Notification, message);
            }

            if (method == LogMethod.Both || method == LogMethod.Eventlog)
            {
                message = String.Format("{0} : {1}", Log.LogType.Notification, message);
            }
        }

        private void CreateLog(Exception ex, LogMethod method = LogMethod.Both)
        {
            // Only the exception message is logged, so the stack trace and inner exceptions are
            // not included.
            string message = ex.Message;
            
            if (method == LogMethod.Both || method == LogMethod.Database)
            {
                // Logged with type Exception, which separates these entries from the Notification
                // entries written by the string overload.
                Log.CreateLog(Log.LogType.Exception, message);
            }

            if (method == LogMethod.Both || method == LogMethod.Eventlog)
            {
                message = String.Format("{0} : {1}", Log.LogType.Exception, message);
            }
        }

        #endregion

        #region [Overrides]

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Enums

        /// <summary>
        /// Selects which branches of the CreateLog overloads run; every call in this class uses the
        /// default, Both.
        /// </summary>
        private enum LogMethod { Both, Eventlog, Database }

        #endregion

        #region [WinForm Generated Methods]

        private IContainer components = null;
        private void InitializeComponent()
        {
            this.ServiceName = "Zentevia.ScaleComm.WinService";
        }

        #endregion
        #endregion
    }
}
