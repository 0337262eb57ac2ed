/*
 * Records that, as of a timestamp, the reference source for a data field category was set,
 * together with the reason for the setting and notes about it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class ref_data_source_history
    {
        public System.Guid ref_data_source_history_id { get; set; }
        public int data_field_cat_id { get; set; }
        public System.DateTime as_of_timestamp { get; set; }
        public int ref_data_source_setting_reason_id { get; set; }
        /// <summary>
        /// Both reference ids are nullable Guids with no navigation property in this class, so
        /// either one can be null.
        /// </summary>
        public Nullable<System.Guid> ref_message_def_id { get; set; }
        public Nullable<System.Guid> ref_data_field_def_id { get; set; }
        public string ref_data_source_setting_notes { get; set; }
    
        public virtual data_field_category data_field_category { get; set; }
        public virtual ref_data_source_setting_reason ref_data_source_setting_reason { get; set; }
    }
}
