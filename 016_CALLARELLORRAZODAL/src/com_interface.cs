/*
 * Holds the serial settings for one sensor interface: com port, baud rate, data bits, parity, stop
 * bits, flow control and an optional polling rate. Each setting that has a reference table also
 * has a link to its row there.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class com_interface
    {
        public System.Guid sensor_interface_id { get; set; }
        public int parity_id { get; set; }
        public int stop_bits_id { get; set; }
        public int com_port { get; set; }
        public int baud_rate { get; set; }
        public byte data_bits { get; set; }
        public int flow_control_id { get; set; }
        /// <summary>
        /// polling_rate is nullable, so an interface may have no polling rate set.
        /// </summary>
        public Nullable<int> polling_rate { get; set; }

        public virtual baud_rate_ref baud_rate_ref { get; set; }
        public virtual data_bits_ref data_bits_ref { get; set; }
        public virtual flow_control flow_control { get; set; }
        public virtual parity parity { get; set; }
        public virtual sensor_interface sensor_interface { get; set; }
        public virtual stop_bits stop_bits { get; set; }
    }
}
