/*
 * Adds a JToken check used to treat missing or blank JSON values as empty.
 */
namespace CALLAREL.TemplateManagerModel.Validation
{
    using Newtonsoft.Json.Linq;
    using System;

    public static class JsonExtensions
    {
        public static bool IsNullOrEmpty(this JToken token)
        {
            // True for a null reference, JSON null, an array or object with no children, or a
            // string that is empty or whitespace; numbers and booleans always count as present.
            return (token == null) ||
                   (token.Type == JTokenType.Array && !token.HasValues) ||
                   (token.Type == JTokenType.Object && !token.HasValues) ||
                   (token.Type == JTokenType.String && token.ToString() == string.Empty) ||
                   (token.Type == JTokenType.String && String.IsNullOrWhiteSpace(token.ToString())) ||
                   token.Type == JTokenType.Null;
        }
    }
}
