using CALLAREL.NetCdf.ViewModel;
using System.ServiceModel;

namespace CALLAREL.NetCdf.Models.WCF
{
    /// <summary>
    /// A WCF interface to support "Command" operations for the netcdf service.
    /// </summary>
    [ServiceContract(Namespace = "http://acquisition.example/ACQService/2017/06")]
    public interface INetCdfCommand
    {
        /// <summary>
        /// Publish a <see cref="MessageContract"/> to CF-Engine
        /// </summary>
        [OperationContract]
        bool StreamObservation(MessageContract observation);

        /// <summary>
        /// Create a net_add_export job
        /// </summary>
        /// <remarks>System purposed exports are not created via this method</remarks>
        [OperationContract]
        ExportViewModel CreateExportJob(CreateExportContract exportJob);

        /// <summary>
        /// Return a double ranging between [0..1] that represents the completion percentage of the export job.
        /// Returns -1 if the export doesn't exist or completed successfully
        /// </summary>
        [OperationContract]
        double? GetExportJobProgress(int id);

        /// <summary>
        /// Cancel a NetCdf Export job
        /// </summary>
        [OperationContract]
        bool CancelExportJob(int id);

        /// <summary>
        /// Returns the file path to the export with the given identifier or null if no file found
        /// </summary>
        [OperationContract]
        string GetExportFilePath(int id);

        /// <summary>
        /// Create and packages a set of raw_files into an export
        /// </summary>
        [OperationContract]
        string ExportRawFiles(RawFileExportContract exportJob);
    }
}
