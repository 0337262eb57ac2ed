/*
 * Carries an array of system Setting entries to and from a view.
 */
using CALLAREL.SystemConfigModel;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class SettingsViewModel
    {
        public Setting[] Settings { get; set; }
    }
}
