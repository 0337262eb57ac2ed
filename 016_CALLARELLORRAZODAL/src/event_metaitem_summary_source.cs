/*
 * A source entry behind a metaitem value: the source Guid, its index, its time and the string it
 * supplied.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System;
    
    public partial class event_metaitem_summary_source
    {
        public decimal event_metaitem_summary_source_id { get; set; }
        public decimal event_metaitem_value_id { get; set; }
        public System.Guid source_id { get; set; }
        /// <summary>
        /// A short, so the index tops out at 32767.
        /// </summary>
        public short source_index { get; set; }
        public System.DateTime timestamp { get; set; }
        public string value { get; set; }
    
        public virtual event_metaitem_value event_metaitem_value { get; set; }
    }
}
