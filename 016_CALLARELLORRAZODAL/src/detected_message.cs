/*
 * Stores one message seen on a serial port together with the port settings it was read with: com
 * port, baud rate, parity, data bits, stop bits and flow control. It may name a sentence label and
 * a sensor interface, and ignore_until holds an optional time.
 */
using System;

namespace CALLAREL.LORRAZO.DAL
{
    public class detected_message
    {
        /// <summary>
        /// The id is a decimal rather than an int or a Guid.
        /// </summary>
        public decimal detected_message_id { get; set; }
        public string message { get; set; }
        public System.DateTime insert_timestamp { get; set; }
        public int com_port { get; set; }
        public int baud_rate { get; set; }
        public int parity_id { get; set; }
        public byte data_bits { get; set; }
        public int stop_bits_id { get; set; }
        public int flow_control_id { get; set; }
        public Nullable<int> sentence_label_id { get; set; }
        /// <summary>
        /// sensor_interface_id has no link property here, unlike sentence_label_id.
        /// </summary>
        public Nullable<System.Guid> sensor_interface_id { get; set; }
        public Nullable<System.DateTime> ignore_until { get; set; }

        public virtual baud_rate_ref baud_rate_ref { get; set; }
        public virtual data_bits_ref data_bits_ref { get; set; }
        public virtual flow_control flow_control { get; set; }
        public virtual parity parity { get; set; }
        public virtual sentence_label sentence_label { get; set; }
        public virtual stop_bits stop_bits { get; set; }
    }
}
