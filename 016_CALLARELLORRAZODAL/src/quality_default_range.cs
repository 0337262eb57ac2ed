/*
 * Pairs a data field category and a unit with a lower and an upper double bound and free-text
 * comments, giving one default range per row.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class quality_default_range
    {
        public int quality_default_range_id { get; set; }
        public int data_field_cat_id { get; set; }
        public int units_id { get; set; }
        public double lower_bound { get; set; }
        public double upper_bound { get; set; }
        public string comments { get; set; }
    
        public virtual data_field_category data_field_category { get; set; }
        public virtual unit unit { get; set; }
    }
}
