/*
 * Shapes export queue rows for callers. ExportViewModel copies a row's id and date range, and
 * ExportProgressViewModel adds an optional progress figure to it. CompletedExportViewModel stands
 * apart and carries a finished export's output file, status and parent link, with nullable dates.
 */
using CALLAREL.LORRAZO.DAL;
using System;

namespace CALLAREL.NetCdf.ViewModel
{
    /// <summary>
    /// An export job as CreateExportJob hands it back to the caller.
    /// </summary>
    public class ExportViewModel
    {
        public int Id { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Both start_date and end_date must be set on the row, because reading Value on a null
        /// date throws InvalidOperationException.
        /// </summary>
        public static ExportViewModel Create(netcdf_export_queue export)
        {
            return new ExportViewModel
            {
                Id = export.netcdf_export_queue_id,
                StartDate = export.start_date.Value,
                EndDate = export.end_date.Value
            };
        }
    }

    public class ExportProgressViewModel : ExportViewModel
    {
        public double? Progress { get; set; }
    }

    public class CompletedExportViewModel
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string OutputFile { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Status { get; set; }
        public bool hasChildren { get; set; }
    }
}
