/*
 * Describes a country by name and ISO 3166 alpha-2, alpha-3 and numeric codes, with a nullable
 * sovereign_country_id. The self-links country1 and country2 let a country refer to other country
 * rows.
 */
using System;
using System.Collections.Generic;

namespace CALLAREL.LORRAZO.DAL
{
    public class country
    {
        public country()
        {
            // All four sets start empty so related countries, ships and ports can be added without
            // null checks.
            this.country1 = new HashSet<country>();
            // ship and ship1 are two separate sets of ships tied to a country.
            this.ship = new HashSet<ship>();
            this.ship1 = new HashSet<ship>();
            this.port = new HashSet<port>();
        }

        public int country_id { get; set; }
        public string country_name { get; set; }
        public Nullable<int> sovereign_country_id { get; set; }
        public string iso_alpha2_code { get; set; }
        public string iso_alpha3_code { get; set; }
        public string iso_numeric_code { get; set; }

        public virtual ICollection<country> country1 { get; set; }
        public virtual country country2 { get; set; }
        public virtual ICollection<ship> ship { get; set; }
        public virtual ICollection<ship> ship1 { get; set; }
        public virtual ICollection<port> port { get; set; }
    }
}
