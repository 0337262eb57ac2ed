/*
 * Stores one named template for a ship. It holds the template content as an XML string, a type, an
 * owner Guid and a permission id for other users. Four collections start as empty sets in the
 * constructor: custom message actions, event actions, files and event data stores. The ship,
 * template_type, user and permission navigations start null.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class template
    {
        public template()
        {
            this.custom_message_action = new HashSet<custom_message_action>();
            this.event_action = new HashSet<event_action>();
            this.callarel_file = new HashSet<callarel_file>();
            this.event_data_store = new HashSet<event_data_store>();
        }
    
        /// <summary>
        /// Guid key; it is Guid.Empty on a new instance until set.
        /// </summary>
        public System.Guid template_id { get; set; }
        public int template_type_id { get; set; }
        public int ship_id { get; set; }
        public string template_name { get; set; }
        /// <summary>
        /// The whole template body is held as one string, and nothing in this class parses or
        /// checks the XML.
        /// </summary>
        public string template_xml { get; set; }
        /// <summary>
        /// A bool, so a new template starts with needs_review false.
        /// </summary>
        public bool needs_review { get; set; }
        /// <summary>
        /// Both dates are nullable; null means no date is recorded.
        /// </summary>
        public Nullable<System.DateTime> last_used_date { get; set; }
        public Nullable<System.DateTime> rec_end_date { get; set; }
        public string comment { get; set; }
        public string description { get; set; }
        public string keywords { get; set; }
        /// <summary>
        /// Neither value is nullable, so a template always carries an owner Guid and a permission
        /// id. They default to Guid.Empty and 0 on a new instance.
        /// </summary>
        public System.Guid owner_id { get; set; }
        public int other_permission_id { get; set; }
    
        public virtual ICollection<custom_message_action> custom_message_action { get; set; }
        public virtual ICollection<event_action> event_action { get; set; }
        public virtual permission permission { get; set; }
        public virtual ship ship { get; set; }
        public virtual template_type template_type { get; set; }
        public virtual user user { get; set; }
        public virtual ICollection<callarel_file> callarel_file { get; set; }
        public virtual ICollection<event_data_store> event_data_store { get; set; }
    }
}
