/*
 * A lookup row naming an export status, used by both queue entries and result rows, so one status
 * set serves both.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class netcdf_export_status
    {
        public netcdf_export_status()
        {
            // Both sets start empty at construction.
            this.netcdf_export_results = new HashSet<netcdf_export_results>();
            this.netcdf_export_queue = new HashSet<netcdf_export_queue>();
        }
    
        public int netcdf_export_status_id { get; set; }
        public string status { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<netcdf_export_results> netcdf_export_results { get; set; }
        public virtual ICollection<netcdf_export_queue> netcdf_export_queue { get; set; }
    }
}
