/*
 * Per-ship fsdb sync state held as an XML string, plus the time it was set.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class fsdb_sync_release_conflict
    {
        public int ship_id { get; set; }
        public string fsdb_sync_state_xml { get; set; }
        public System.DateTime set_timestamp { get; set; }
    }
}
