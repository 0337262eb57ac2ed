/*
 * A named interface on a ship that can be ordered for display, with a type id and an enabled flag.
 * It is linked to the message definitions made on it and to the device installations that use it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class sensor_interface
    {
        public sensor_interface()
        {
            this.message_definition = new HashSet<message_definition>();
            this.device_installation = new HashSet<device_installation>();
        }
    
        public System.Guid sensor_interface_id { get; set; }
        public int sensor_interface_type_id { get; set; }
        public int ship_id { get; set; }
        public string display_name { get; set; }
        public bool is_enabled { get; set; }
        public short display_order { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
    
        /// <summary>
        /// These are three single references to manual, network and com interface rows. The
        /// constructor creates only the two collections, so all three references start null until
        /// they are set.
        /// </summary>
        public virtual manual_interface manual_interface { get; set; }
        public virtual network_interface network_interface { get; set; }
        public virtual sensor_interface_type sensor_interface_type { get; set; }
        public virtual com_interface com_interface { get; set; }
        public virtual ICollection<message_definition> message_definition { get; set; }
        public virtual ship ship { get; set; }
        public virtual ICollection<device_installation> device_installation { get; set; }
    }
}
