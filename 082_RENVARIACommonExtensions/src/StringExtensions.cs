using System.Text;

namespace RENVARIA.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Puts insertText between the words of a PascalCase name. A run of capitals counts as one
        /// word, so "SensorID" gives "Sensor-ID" and "HTMLData" gives "HTML-Data" (with "-").
        /// With toLower the result is lower-cased ("sensor-id"). Null gives null.
        /// </summary>
        public static string InsertBetweenCaps(this string value, string insertText, bool toLower = false)
        {
            if (value == null)
                return null;
            var result = new StringBuilder(value.Length * 2);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (i > 0 && char.IsUpper(c))
                {
                    char prev = value[i - 1];
                    bool nextIsLower = i + 1 < value.Length && char.IsLower(value[i + 1]);
                    if (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && nextIsLower))
                        result.Append(insertText);
                }
                result.Append(c);
            }
            return toLower ? result.ToString().ToLower() : result.ToString();
        }
    }
}
