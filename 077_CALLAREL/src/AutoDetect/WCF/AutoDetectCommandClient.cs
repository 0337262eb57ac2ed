using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CALLAREL.AutoDetect.WCF
{
    /// <summary>
    /// Proxy of the sensor auto-detection service. The ...Async forms run the call on a pool thread
    /// (Mono's WCF client has no task-based operations).
    /// </summary>
    public class AutoDetectCommandClient : ClientBase<IAutoDetectCommand>, IAutoDetectCommand
    {
        public AutoDetectCommandClient() { }

        public AutoDetectCommandClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public AutoDetectCommandClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public void DetectAll(bool commonSettingsOnly) => Channel.DetectAll(commonSettingsOnly);
        public void StopDetection() => Channel.StopDetection();
        public void DetectOnInterface(string messageInterfaceName, bool commonSettingsOnly) => Channel.DetectOnInterface(messageInterfaceName, commonSettingsOnly);
        public void StopDetectionOnInterface(string messageInterfaceName, Guid? lockingTemplateID = null) => Channel.StopDetectionOnInterface(messageInterfaceName, lockingTemplateID);

        public Task DetectAllAsync(bool commonSettingsOnly) => Task.Run(() => DetectAll(commonSettingsOnly));
        public Task StopDetectionAsync() => Task.Run(() => StopDetection());
        public Task DetectOnInterfaceAsync(string messageInterfaceName, bool commonSettingsOnly) => Task.Run(() => DetectOnInterface(messageInterfaceName, commonSettingsOnly));
        public Task StopDetectionOnInterfaceAsync(string messageInterfaceName, Guid? lockingTemplateID = null) => Task.Run(() => StopDetectionOnInterface(messageInterfaceName, lockingTemplateID));

        /// <summary>
        /// Whether the "CALLAREL Sensor Auto-Detector" service is running. Without a service control
        /// manager (Mono) the service is the console host, running when its endpoint takes connections.
        /// </summary>
        public static bool IsServiceRunning()
        {
            try
            {
                using (var service = new ServiceController("CALLAREL Sensor Auto-Detector"))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (NotImplementedException)
            {
                Uri address = new AutoDetectCommandClient().Endpoint.Address.Uri;
                try { using (new TcpClient(address.Host, address.Port)) return true; }
                catch (SocketException) { return false; }
            }
        }
    }
}
