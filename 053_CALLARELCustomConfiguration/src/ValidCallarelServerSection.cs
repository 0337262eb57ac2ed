/*
 * Defines a configuration section with a required shoreServer attribute and an unnamed default
 * collection of deployed servers. The deployedServer tags therefore sit directly inside the
 * section element. Its serialize and deserialize overrides only forward to the base class.
 */
using System.Xml;
using System.Configuration;

namespace CALLAREL.CustomConfiguration
{
    public class ValidCallarelServerSection : ConfigurationSection
    {
        /// <summary>
        /// Because the attribute is required, loading fails if it is absent, and the empty default
        /// is not used in that case.
        /// </summary>
        [ConfigurationProperty("shoreServer", IsRequired = true, IsKey = false, DefaultValue = "")]
        public string ShoreServer
        {
            get { return (string)this["shoreServer"]; }
            set { this["shoreServer"] = value; }
        }

        /// <summary>
        /// The empty name together with IsDefaultCollection places collection items directly under
        /// the section, with no wrapper element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public DeployedServerCollection DeployedServers
        {
            get
            {
                DeployedServerCollection _deployedServers = (DeployedServerCollection)base[""];
                return _deployedServers;
            }
        }

        protected override void DeserializeSection(XmlReader reader)
        {
            base.DeserializeSection(reader);
        }

        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
