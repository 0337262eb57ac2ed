/*
 * Carries a WCF export request, and ConvertToDBModel turns it into a new netcdf_export_queue row
 * whose status is always Ready, whatever the caller intends.
 */
using CALLAREL.LORRAZO.DAL;
using System;
using System.Runtime.Serialization;

namespace CALLAREL.NetCdf.Models.WCF
{
    [DataContract]
    public class CreateExportContract
    {
        [DataMember(IsRequired = true)]
        public DateTime StartDate { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime EndDate { get; set; }

        [DataMember(IsRequired = true)]
        public NetCdfExportType ExportType { get; set; }

        [DataMember(IsRequired = true)]
        public NetCdfExportFormat ExportFormat { get; set; }

        public netcdf_export_queue ConvertToDBModel()
        {
            // Each enum is stored as its int value; for example ExportFormat RawFile becomes
            // format id 2, and status Ready becomes id 1.
            return new netcdf_export_queue()
            {
                start_date = StartDate,
                end_date = EndDate,
                netcdf_export_type_id = (int)ExportType,
                netcdf_export_status_id = (int)NetCdfExportStatus.Ready,
                netcdf_export_format_id = (int)ExportFormat, 
        };
        }
    }
}
