using System.ServiceProcess;

namespace CALLAREL.ACQ.Service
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
                new AcquisitionService()
            };
            // Blocks until the service stops. The process must be launched by the service control
            // manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
