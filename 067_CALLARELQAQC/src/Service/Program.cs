using System.ServiceProcess;

namespace CALLAREL.QAQC.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point of the QAQC service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new QAQCService() });
        }
    }
}
