/*
 * A lookup row naming an export type, with a description and the queue entries of that type.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class netcdf_export_type
    {
        public netcdf_export_type()
        {
            this.netcdf_export_queue = new HashSet<netcdf_export_queue>();
        }
    
        public int netcdf_export_type_id { get; set; }
        public string type { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<netcdf_export_queue> netcdf_export_queue { get; set; }
    }
}
