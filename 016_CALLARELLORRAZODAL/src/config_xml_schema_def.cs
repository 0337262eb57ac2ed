/*
 * Holds one XML schema definition text with its version, description and a current-version flag,
 * and collects the configuration XML releases that use it.
 */
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class config_xml_schema_def
    {
        public config_xml_schema_def()
        {
            // The release set starts empty so releases can be attached without a null check.
            this.configuration_xml_release = new HashSet<configuration_xml_release>();
        }

        public int config_xml_schema_def_id { get; set; }
        public string xml_schema_definition { get; set; }
        public string xml_schema_version { get; set; }
        public string xml_schema_description { get; set; }
        public bool is_current_schema_version { get; set; }
        public virtual ICollection<configuration_xml_release> configuration_xml_release { get; set; }
    }
}
