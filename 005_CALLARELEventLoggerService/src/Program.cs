using NLog;
using NLog.Fluent;
using System.ServiceProcess;

namespace CALLAREL.EventLogger.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new EventLoggerService()
            };
            // Blocks until every service has stopped. It works only when the Service Control
            // Manager starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
