/*
 * Extra settings for a message definition, sharing its Guid: a sentence label id, an
 * other_sentence_label string, an is_extended_label flag and the label_extender rows.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    using System.Collections.Generic;
    
    public partial class nmea_message_def
    {
        public nmea_message_def()
        {
            this.label_extender = new HashSet<label_extender>();
        }
    
        public System.Guid message_definition_id { get; set; }
        public int sentence_label_id { get; set; }
        public string other_sentence_label { get; set; }
        public bool is_extended_label { get; set; }
    
        public virtual sentence_label sentence_label { get; set; }
        public virtual ICollection<label_extender> label_extender { get; set; }
        public virtual message_definition message_definition { get; set; }
    }
}
