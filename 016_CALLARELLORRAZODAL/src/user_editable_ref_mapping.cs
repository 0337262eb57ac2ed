/*
 * Maps one ref_value in a named reference table to mapped_pattern. ref_table_name carries the key
 * of user_editable_ref_table.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class user_editable_ref_mapping
    {
        public int ref_mapping_id { get; set; }
        public string ref_table_name { get; set; }
        public string ref_value { get; set; }
        public string mapped_pattern { get; set; }
    
        public virtual user_editable_ref_table user_editable_ref_table { get; set; }
    }
}
