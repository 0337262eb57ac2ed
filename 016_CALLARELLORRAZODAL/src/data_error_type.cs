/*
 * Names one data error type with an integer id and a description.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public class data_error_type
    {
        public int data_error_type_id { get; set; }
        public string data_error_type_name { get; set; }
        public string description { get; set; }
    }
}
