using System.Configuration;

namespace CALLAREL.CustomConfiguration
{
    /// <summary>
    /// One deployedServer element of the validCallarelServer section, keyed by its name.
    /// </summary>
    public class DeployedServerElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
    }
}
