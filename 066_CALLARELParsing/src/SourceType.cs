using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALLAREL.Parsing
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum SourceType
	{
        /// <summary>
        /// Unknown is -1 and numbering starts at 1, so the default value 0 is not a member.
        /// </summary>
        Unknown = -1,
        Message = 1,
		DataField = 2,
		DataFieldCategory = 3,
		QualityMessage = 4,
        QualityDataField = 5,
        /// <summary>
        /// A calculation's own source; the data hub has no route for it (SignalROutput sends it as
        /// a message).
        /// </summary>
        Calculation = 6,
    }
}
