/*
 * Stores one event made from a template: the template value, start time, optional end time,
 * current_vm_state text and a flag for data compilation underway. It collects diagnostics log
 * rows, metaitem values, output values and trigger records for that event.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class event_data_store
    {
        /// <summary>
        /// All four collections start empty so rows can be attached to a new event without null
        /// checks.
        /// </summary>
        public event_data_store()
        {
            this.event_diagnostics_log = new HashSet<event_diagnostics_log>();
            this.event_metaitem_value = new HashSet<event_metaitem_value>();
            this.event_output_value = new HashSet<event_output_value>();
            this.event_trigger_record = new HashSet<event_trigger_record>();
        }

        public System.Guid event_id { get; set; }
        public System.Guid template_id { get; set; }
        public string template_value { get; set; }
        public System.DateTime started { get; set; }
        /// <summary>
        /// ended is nullable, so an event row can exist without an end time.
        /// </summary>
        public Nullable<System.DateTime> ended { get; set; }
        public string current_vm_state { get; set; }
        public bool is_data_compilation_underway { get; set; }
        public virtual ICollection<event_diagnostics_log> event_diagnostics_log { get; set; }
        public virtual ICollection<event_metaitem_value> event_metaitem_value { get; set; }
        public virtual ICollection<event_output_value> event_output_value { get; set; }
        public virtual ICollection<event_trigger_record> event_trigger_record { get; set; }
        public virtual template template { get; set; }
    }
}
