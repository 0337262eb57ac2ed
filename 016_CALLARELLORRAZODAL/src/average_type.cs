/*
 * Names one kind of average with an integer id, a name and a description.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public class average_type
    {
        public int average_type_id { get; set; }
        public string average_type_name { get; set; }
        public string average_type_desc { get; set; }
    }
}
