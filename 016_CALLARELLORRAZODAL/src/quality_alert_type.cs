/*
 * A named alert type with a description. The constructor starts its quality_alert collection
 * empty, so alerts can be added without a null check.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class quality_alert_type
    {
        public quality_alert_type()
        {
            this.quality_alert = new HashSet<quality_alert>();
        }
    
        public int quality_alert_type_id { get; set; }
        public string quality_alert_type_name { get; set; }
        public string description { get; set; }
    
        public virtual ICollection<quality_alert> quality_alert { get; set; }
    }
}
