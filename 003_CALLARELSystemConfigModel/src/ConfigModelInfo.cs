/*
 * Describes a configuration model by type, system name and display name.
 */
namespace CALLAREL.SystemConfigModel
{
    public class ConfigModelInfo
    {
        public string Type { get; set; }
        public string SystemName { get; set; }
        public string DisplayName { get; set; }
    }
}
