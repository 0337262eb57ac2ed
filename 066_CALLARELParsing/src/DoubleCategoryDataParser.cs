/*
 * Parses numeric measurement fields to doubles using the current culture's number format. Failures
 * throw, and TryParse turns them into error data.
 */
using System;

namespace CALLAREL.Parsing
{
    public class DoubleCategoryDataParser : CategoryDataParser<DoubleData>
    {
        public DoubleCategoryDataParser(
            string category)
            : base(category, ValueType.Double) { }

        public override DoubleData Parse(string value) => new DoubleData(Double.Parse(value));
    }
}
