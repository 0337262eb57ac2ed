/*
 * One queued export job. It holds an optional message definition and date range, status, type and
 * format ids, creation and update times, the output file and an optional parent id. Result rows
 * attach to it, and entries of this same type are collected in netcdf_export_queue1.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class netcdf_export_queue
    {
        public netcdf_export_queue()
        {
            this.netcdf_export_results = new HashSet<netcdf_export_results>();
            this.netcdf_export_queue1 = new HashSet<netcdf_export_queue>();
        }
    
        public int netcdf_export_queue_id { get; set; }
        public Nullable<System.Guid> message_definition_id { get; set; }
        /// <summary>
        /// start_date and end_date are both nullable, and no ordering between them is enforced
        /// here.
        /// </summary>
        public Nullable<System.DateTime> start_date { get; set; }
        public Nullable<System.DateTime> end_date { get; set; }
        public int netcdf_export_status_id { get; set; }
        public int netcdf_export_type_id { get; set; }
        public Nullable<System.DateTime> created_date { get; set; }
        public Nullable<System.DateTime> updated_date { get; set; }
        public string output_file { get; set; }
        /// <summary>
        /// Null means the entry has no parent.
        /// </summary>
        public Nullable<int> netcdf_export_queue_parent_id { get; set; }
        public int netcdf_export_format_id { get; set; }
    
        public virtual ICollection<netcdf_export_results> netcdf_export_results { get; set; }
        public virtual netcdf_export_status netcdf_export_status { get; set; }
        public virtual netcdf_export_type netcdf_export_type { get; set; }
        public virtual ICollection<netcdf_export_queue> netcdf_export_queue1 { get; set; }
        public virtual netcdf_export_format netcdf_export_format { get; set; }
    }
}
