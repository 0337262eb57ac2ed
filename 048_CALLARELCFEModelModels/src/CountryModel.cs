/*
 * Reference entry for a country that carries its ISO 3166 alpha-2, alpha-3 and numeric codes
 * alongside the base id, name and description. Load sets all of them in one call.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CALLAREL.CustomAttributes;

namespace CALLAREL.CFEModel.Models
{
	public class CountryModel : RefModel
	{
        [Title("IsoAlpha2"), Description("The ISO alpha-2 code for this country."), Label("Iso Alpha-2"), DataType(DataType.Text), StringLength(2)]
        public String IsoAlpha2Code { get; set; }


        [Title("IsoAlpha3"), Description("The ISO alpha-3 code for this country."), Label("Iso Alpha-3"), DataType(DataType.Text), StringLength(3)]
        public String IsoAlpha3Code { get; set; }


        /// <summary>
        /// The numeric code is kept as text limited to three characters, so leading zeros such as
        /// "004" survive.
        /// </summary>
        [Title("IsoNumeric"), Description("The ISO numeric code for this country."), Label("Iso Numeric"), DataType(DataType.Text), StringLength(3)]
        public String IsoNumericCode { get; set; }


        /// <summary>
        /// The length limits in the attributes are not checked here, and values are stored as
        /// given.
        /// </summary>
        public void Load(Int32 id, String name, String description, String isoAlpha2Code, String isoAlpha3Code, String isoNumericCode)
        {
            Load(id, name, description);

            IsoAlpha2Code = isoAlpha2Code;
            IsoAlpha3Code = isoAlpha3Code;
            IsoNumericCode = isoNumericCode;
        }
    }
}
