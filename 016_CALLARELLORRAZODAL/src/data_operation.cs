/*
 * Names one data operation with an integer id and a description.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public class data_operation
    {
        public int data_operation_id { get; set; }
        public string data_operation_name { get; set; }
        public string description { get; set; }
    }
}
