using System.ServiceProcess;

namespace ScaleComm.WinService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            // ServiceBase.Run blocks until the service is stopped, so Main returns only after
            // every listed service ends.
            ServicesToRun = new ServiceBase[] { new ScaleCommWinService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
