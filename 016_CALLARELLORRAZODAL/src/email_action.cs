/*
 * Holds email fields for one trigger action: subject, body and to, cc and bcc strings, with a set
 * of callarel_file items that starts empty.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class email_action
    {
        public email_action()
        {
            this.callarel_file = new HashSet<callarel_file>();
        }

        public System.Guid trigger_action_id { get; set; }
        public string email_subject { get; set; }
        public string email_body { get; set; }
        /// <summary>
        /// Each recipient field is a single string, so any list of addresses sits inside one string
        /// per field.
        /// </summary>
        public string email_to { get; set; }
        public string email_cc { get; set; }
        public string email_bcc { get; set; }

        public virtual trigger_action trigger_action { get; set; }
        public virtual ICollection<callarel_file> callarel_file { get; set; }
    }
}
