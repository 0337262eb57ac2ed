/*
 * A named export format with a description and the set of queued exports using it, empty at
 * construction.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class netcdf_export_format
    {
        public netcdf_export_format()
        {
            this.netcdf_export_queue = new HashSet<netcdf_export_queue>();
        }
    
        public int netcdf_export_format_id { get; set; }
        public string description { get; set; }
        public string name { get; set; }
    
        public virtual ICollection<netcdf_export_queue> netcdf_export_queue { get; set; }
    }
}
