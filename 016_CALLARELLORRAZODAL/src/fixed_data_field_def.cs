/*
 * Start and end character positions for a data field definition, keyed by the same
 * data_field_def_id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class fixed_data_field_def
    {
        public System.Guid data_field_def_id { get; set; }
        public int start_char_position { get; set; }
        public int end_char_position { get; set; }
    
        public virtual data_field_definition data_field_definition { get; set; }
    }
}
