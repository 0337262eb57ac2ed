/*
 * A template of some template_type stored as an XML string. It also holds two flags,
 * is_auto_install_all_ships and is_auto_install_dalmelia_ships, plus a description and keywords.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public partial class reference_template
    {
        public int reference_template_id { get; set; }
        public int template_type_id { get; set; }
        public string template_name { get; set; }
        public string template_xml { get; set; }
        public bool is_auto_install_all_ships { get; set; }
        public bool is_auto_install_dalmelia_ships { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
    
        public virtual template_type template_type { get; set; }
    }
}
