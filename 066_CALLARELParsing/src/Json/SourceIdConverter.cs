/*
 * Reads polymorphic SourceId JSON: a JSON null returns null, otherwise the object is buffered, its
 * SourceType property picks the concrete id class, and the text is deserialized again with private
 * settings whose resolver is BaseSpecifiedConcreteClassConverter<SourceId>. Writing is disabled,
 * leaving it to Json.NET's default path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing.Json
{
	public class SourceIdConverter : JsonConverter
	{
		#region Fields
		private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
		{
			ContractResolver = new BaseSpecifiedConcreteClassConverter<SourceId>()
		};
		#endregion

		public override bool CanConvert(System.Type objectType)
		{
			return objectType == typeof(SourceId);
		}

		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Since this is an ID, null might be allowed
			if (reader.TokenType == JsonToken.Null)
			{
				// The null check must come before JObject.Load, which throws on any token that is
				// not an object.
				return null;
			}

			JObject Value = JObject.Load(reader);
			// Since SourceType is marked with StringEnumConverter, this accepts a name such as
			// "DataField" or a number such as 2.
			SourceType type = Value["SourceType"].ToObject<SourceType>();

			switch (type)
			{
				case SourceType.Message:
					return JsonConvert.DeserializeObject<MessageSourceId>(Value.ToString(), _serializerSettings);
				case SourceType.DataField:
					return JsonConvert.DeserializeObject<DataFieldSourceId>(Value.ToString(), _serializerSettings);
				case SourceType.DataFieldCategory:
					return JsonConvert.DeserializeObject<DataFieldCategorySourceId>(Value.ToString(), _serializerSettings);
				case SourceType.QualityMessage:
					return JsonConvert.DeserializeObject<QualityMessageSourceId>(Value.ToString(), _serializerSettings);
				case SourceType.QualityDataField:
					return JsonConvert.DeserializeObject<QualityDataFieldSourceId>(Value.ToString(), _serializerSettings);
				case SourceType.Unknown:
					return JsonConvert.DeserializeObject<UnknownSourceId>(Value.ToString(), _serializerSettings);
				default:
					// SourceType.Calculation (6) has no case and, like any unlisted value,
					// produces null.
					return null;
			}
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new System.NotImplementedException();
		}
	}
}
