/*
 * Names one data state with an integer id and description.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public class data_state
    {
        public int data_state_id { get; set; }
        public string data_state_name { get; set; }
        public string description { get; set; }
    }
}
