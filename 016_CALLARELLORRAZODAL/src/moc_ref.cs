/*
 * A named moc_ref entry with an abbreviation and the set of ships that refer to it.
 */
namespace CALLAREL.LORRAZO.DAL
{
    using System.Collections.Generic;
    
    public partial class moc_ref
    {
        public moc_ref()
        {
            this.ship = new HashSet<ship>();
        }
    
        public int moc_id { get; set; }
        public string moc_name { get; set; }
        public string moc_abbreviation { get; set; }
    
        public virtual ICollection<ship> ship { get; set; }
    }
}
