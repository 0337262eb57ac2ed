/*
 * View model carrying one port's identifier, names, address, country, state and location, plus the
 * text views display for it. The DisplayName attributes supply the labels that MVC label helpers
 * render.
 */
using System.Web;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Spatial;
using System.ComponentModel;

namespace CALLAREL.Web.Models
{
    public class PortViewModel
    {
        [DisplayName("Port ID")]
        public int PortID { get; set; }

        [DisplayName("Port Name")]
        public string PortName { get; set; }

        [DisplayName("US City")]
        public string USCity { get; set; }

        [DisplayName("Address")]
        public string Address { get; set; }

        [DisplayName("Country Name")]
        public string CountryName { get; set; }

        /// <summary>
        /// The property holds the alpha-3 code, but forms label it "Country Code".
        /// </summary>
        [DisplayName("Country Code")]
        public string IsoAlpha3Code { get; set; }

        [DisplayName("State")]
        public string StateCode { get; set; }

        /// <summary>
        /// DisplayName and DisplayTooltip have no attribute, so label helpers fall back to the
        /// property names.
        /// </summary>
        public string DisplayName { get; set; }

        public string DisplayTooltip { get; set; }

        public GeographicPoint Location { get; set; }
    }
}
