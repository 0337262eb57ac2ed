/*
 * Holds a single start-character string with no key and no links.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class sentence_label_start_char_ref
    {
        public string sentence_label_start_char { get; set; }
    }
}
