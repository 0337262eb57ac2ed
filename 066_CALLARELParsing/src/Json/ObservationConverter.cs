/*
 * Reads polymorphic Observation JSON in two passes: ReadJson buffers the object, reads its
 * ObservationType property, then deserializes the same text again as the matching concrete class.
 * That second pass runs through private settings whose contract resolver is
 * BaseSpecifiedConcreteClassConverter<Observation>, not through the serializer handed to ReadJson.
 * Writing is switched off, so serialization falls back to Json.NET's normal handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing.Json
{
	public class ObservationConverter : JsonConverter
	{
		#region Fields
		/// <summary>
		/// Static and shared by every call; the nested deserializations use only these settings, so
		/// options on the caller's serializer are not carried into them.
		/// </summary>
		private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
		{
			ContractResolver = new BaseSpecifiedConcreteClassConverter<Observation>()
		};
		#endregion

		public override bool CanConvert(System.Type objectType)
		{
			// Matches only the exact base type; a request for a subclass such as DoubleObservation
			// gets false.
			return objectType == typeof(Observation);
		}

		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Buffers the whole object so the discriminator can be read before a type is chosen;
			// if the ObservationType property is absent, the indexer yields null and the ToObject
			// call throws.
			JObject Value = JObject.Load(reader);
			// Because ObservationType carries StringEnumConverter, the property may hold a name
			// like "Double" or its number 2.
			ObservationType type = Value["ObservationType"].ToObject<ObservationType>();

			switch (type)
			{
				case ObservationType.String:
					// Value.ToString() turns the buffered object back into JSON text, which is
					// then parsed a second time into the concrete class.
					return JsonConvert.DeserializeObject<StringObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Double:
					return JsonConvert.DeserializeObject<DoubleObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Decimal:
					return JsonConvert.DeserializeObject<DecimalObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Integer:
					return JsonConvert.DeserializeObject<IntegerObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Long:
					return JsonConvert.DeserializeObject<LongObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.DateTime:
					return JsonConvert.DeserializeObject<DateTimeObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.TimeSpan:
					return JsonConvert.DeserializeObject<TimeSpanObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Coordinate:
					return JsonConvert.DeserializeObject<CoordinateObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.GeographicPoint:
					return JsonConvert.DeserializeObject<GeographicPointObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Quartile:
					return JsonConvert.DeserializeObject<QuartileObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.Message:
					return JsonConvert.DeserializeObject<MessageObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.QualityMessage:
					return Newtonsoft.Json.JsonConvert.DeserializeObject<QualityMessageObservation>(Value.ToString(), _serializerSettings);
				case ObservationType.QualityDataField:
					return Newtonsoft.Json.JsonConvert.DeserializeObject<QualityDataFieldObservation>(Value.ToString(), _serializerSettings);
				default:
					// Error (0), and any number outside the listed cases, yields null rather than
					// an exception.
					return null;
			}
		}

		public override bool CanWrite
		{
			// With CanWrite false, Json.NET never calls WriteJson and writes observations with its
			// default contract.
			get { return false; }
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new System.NotImplementedException();
		}
	}
}
