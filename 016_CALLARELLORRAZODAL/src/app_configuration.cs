/*
 * Holds one application configuration record: an integer id, a timestamp, a database version
 * string and free-text comments.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class app_configuration
    {
        public int app_configuration_id { get; set; }
        public DateTime configuration_timestamp { get; set; }
        public string database_version { get; set; }
        public string configuration_comments { get; set; }
    }
}
