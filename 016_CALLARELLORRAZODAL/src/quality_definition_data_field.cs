/*
 * Names one result field of a quality function at a short position, with its display name and
 * unit. It refers to a quality function but to no quality definition.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class quality_definition_data_field
    {
        public int quality_definition_data_field_id { get; set; }
        public int quality_function_id { get; set; }
        public short result_data_field_position { get; set; }
        public string display_name { get; set; }
        public int units_id { get; set; }
    
        public virtual quality_function quality_function { get; set; }
        public virtual unit units { get; set; }
    }
}
