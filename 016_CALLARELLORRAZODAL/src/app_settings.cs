/*
 * Stores one application setting as a string key paired with a string value.
 */
namespace CALLAREL.LORRAZO.DAL
{
    public class app_settings
    {
        public string setting_key { get; set; }
        public string setting_value { get; set; }
    }
}
