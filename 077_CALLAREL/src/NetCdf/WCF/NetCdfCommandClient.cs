/*
 * Sends each NetCDF operation through the WCF channel and returns the service's reply unchanged.
 * No Async forms are offered, so every call blocks its caller until the service answers or the
 * send times out. Three of the calls name an export job by an integer id.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using CALLAREL.NetCdf.Models.WCF;
using CALLAREL.NetCdf.ViewModel;

namespace CALLAREL.NetCdf.WCF
{
    /// <summary>
    /// Proxy of the NetCDF service over its own contract (064's INetCdfCommand), so client and
    /// server agree on the wire.
    /// </summary>
    public class NetCdfCommandClient : ClientBase<INetCdfCommand>, INetCdfCommand
    {
        public NetCdfCommandClient() { }

        public NetCdfCommandClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public NetCdfCommandClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public bool StreamObservation(MessageContract observation) => Channel.StreamObservation(observation);
        public ExportViewModel CreateExportJob(CreateExportContract exportJob) => Channel.CreateExportJob(exportJob);
        /// <summary>
        /// Nullable, so a null reply from the service reaches the caller as null.
        /// </summary>
        public double? GetExportJobProgress(int id) => Channel.GetExportJobProgress(id);
        public bool CancelExportJob(int id) => Channel.CancelExportJob(id);
        public string GetExportFilePath(int id) => Channel.GetExportFilePath(id);
        public string ExportRawFiles(RawFileExportContract exportJob) => Channel.ExportRawFiles(exportJob);
    }
}
