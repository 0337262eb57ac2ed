/*
 * Marks a com port number as ignored until a given time, with a reason and an optional locking
 * template id.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class ignored_com_port
    {
        public int com_port { get; set; }
        public System.DateTime ignore_until { get; set; }
        public int ignore_port_reason_id { get; set; }
        public Nullable<System.Guid> locking_template_id { get; set; }
    
        public virtual ignore_port_reason ignore_port_reason { get; set; }
    }
}
