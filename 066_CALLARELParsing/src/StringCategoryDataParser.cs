/*
 * Passes the field text through unchanged as StringData, so parsing here never fails because of
 * content.
 */
namespace CALLAREL.Parsing
{
    public class StringCategoryDataParser : CategoryDataParser<StringData>
    {
        public StringCategoryDataParser(
            string category)
            : base(category, ValueType.String) { }

        public override StringData Parse(string value) => new StringData(value);
    }
}
