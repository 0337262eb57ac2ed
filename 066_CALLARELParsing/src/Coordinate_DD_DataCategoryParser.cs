/*
 * Reads a coordinate that is already written in decimal degrees, so ParseFormat does no unit
 * conversion. A hemisphere letter after a comma is still applied by the base class.
 */
using System;

namespace CALLAREL.Parsing
{
    public sealed class Coordinate_DD_DataCategoryParser : CoordinateCategoryDataParser
    {
        public Coordinate_DD_DataCategoryParser(
            string category,
            CoordinateType coordinateType)
            : base(category, coordinateType)
        { }

        public override CoordinateFormat Format => CoordinateFormat.DecimalDegrees;

        /// <summary>
        /// Plain decimal degrees, e.g. "12.5" gives 12.5, whatever the current culture.
        /// </summary>
        protected override double ParseFormat(string value) => Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
