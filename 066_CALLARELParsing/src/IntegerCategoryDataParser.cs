/*
 * Parses whole-number fields with Int32.Parse under the current culture. Text that is not an
 * integer, or that overflows Int32, throws.
 */
using System;

namespace CALLAREL.Parsing
{
    public class IntegerCategoryDataParser : CategoryDataParser<IntegerData>
    {
        public IntegerCategoryDataParser(
            string category)
            : base(category, ValueType.Integer) { }

        public override IntegerData Parse(string value) => new IntegerData(Int32.Parse(value));
    }
}
