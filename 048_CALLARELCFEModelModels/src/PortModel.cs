/*
 * Reference item for a port, holding an address, state, city, country, time zone ID and geographic
 * location.
 */
using CALLAREL.Spatial;

namespace CALLAREL.CFEModel.Models
{
    public class PortModel : RefModel
    {
        #region Properties

        public string Address { get; set; }
        public string State { get; set; }
        public string USCity { get; set; }
        public CountryModel Country { get; set; }
        public string TimeZoneInfoID { get; set; }
        public GeographicPoint GeographicLocation { get; set; }

        #endregion

        #region Methods

        public void Load(int id, string name, string description, string address, string state, string usCity, CountryModel country, string timeZoneInfoID, double latitude, double longitude)
        {
            this.Load(id, name, description);
            this.Address = address;
            this.State = state;
            this.USCity = usCity;
            this.Country = country;
            this.TimeZoneInfoID = timeZoneInfoID;
            // Latitude and longitude are wrapped in a new GeographicPoint. Unlike the other
            // reference items shown, these properties have public setters and can change after
            // Load.
            this.GeographicLocation = new GeographicPoint(latitude, longitude);
        }

        #endregion
    }
}
