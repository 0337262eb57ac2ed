/*
 * Stores one released configuration for a ship as full XML plus a delta XML, with the release
 * time, releasing user, description, acq_machine_name and the schema definition the XML follows.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class configuration_xml_release
    {
        public System.Guid xml_release_id { get; set; }
        public int ship_id { get; set; }
        public System.DateTime release_timestamp { get; set; }
        public string released_by_user { get; set; }
        public string release_description { get; set; }
        public string configuration_xml { get; set; }
        public string acq_machine_name { get; set; }
        public string release_delta_xml { get; set; }
        public int config_xml_schema_def_id { get; set; }

        public virtual ship ship { get; set; }
        public virtual config_xml_schema_def config_xml_schema_def { get; set; }
    }
}
