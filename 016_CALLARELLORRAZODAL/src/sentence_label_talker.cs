/*
 * A talker code with its description, keyed by an int and linked to nothing.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class sentence_label_talker
    {
        public int sentence_label_talker_id { get; set; }
        public string label_talker_code { get; set; }
        public string label_talker_desc { get; set; }
    }
}
