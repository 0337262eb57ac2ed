/*
 * Carries the array of configuration model name mappings to a view.
 */
using CALLAREL.SystemConfigModel;

namespace CALLAREL.Web.Areas.Config.Models
{
    public class NameMappingViewModel
    {
        public ConfigModelInfo[] ConfigModelNameMappings { get; set; }
    }
}
