/*
 * The outcome of one export queue entry: a status id, plus errors and metrics kept as plain
 * strings.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class netcdf_export_results
    {
        public int netcdf_export_results_id { get; set; }
        public int netcdf_export_queue_id { get; set; }
        public int netcdf_export_status_id { get; set; }
        public string errors { get; set; }
        public string metrics { get; set; }
    
        public virtual netcdf_export_status netcdf_export_status { get; set; }
        public virtual netcdf_export_queue netcdf_export_queue { get; set; }
    }
}
