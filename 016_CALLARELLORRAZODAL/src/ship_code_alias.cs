/*
 * Links one extra ship code to a ship by ship_id, with ship as the matching navigation.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class ship_code_alias
    {
        public string ship_code { get; set; }
        public int ship_id { get; set; }
    
        public virtual ship ship { get; set; }
    }
}
