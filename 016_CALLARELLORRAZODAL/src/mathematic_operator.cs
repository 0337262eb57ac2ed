/*
 * A lookup row pairing an operator symbol with its text form.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class mathematic_operator
    {
        public int mathematic_operator_id { get; set; }
        public string operator_symbol { get; set; }
        public string operator_text { get; set; }
    }
}
