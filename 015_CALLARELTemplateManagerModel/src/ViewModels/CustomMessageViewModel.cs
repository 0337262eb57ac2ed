using System;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Extensions;
using CALLAREL.Common.Enums;
using Newtonsoft.Json.Linq;
using NLog;
using RENVARIA.Common.Extensions;

namespace CALLAREL.TemplateManagerModel.ViewModels
{
	/// <summary>
	/// View Model class for Custom Message type
	/// </summary>
	public class CustomMessageViewModel : EditableTemplateViewModel, IXmlObject
	{
		#region -- Class Variables --
		private readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// This is only ever set through setModelJSON. It is not regenerated when the model
		/// changes.
		/// </summary>
		private string _modelAsJSON = null;
		#endregion -- Class Variables --

		#region -- Class Properties --
		/// <summary>
		/// JSON representation of current Custom Message View Model
		/// </summary>
		public string modelAsJSON { get => _modelAsJSON; }
		/// <summary>
		/// Type of format for message
		/// </summary>
		public PackagingFormats OutputFormat { get; set; }
		/// <summary>
		/// Whether output should auto start message or not
		/// </summary>
		public bool IsAutoStart { get; set; }
		/// <summary>
		/// List of different message component IXmlObjects that make up final message
		/// </summary>
		public List<BaseCustomMessageComponent> MessageComponents { get; set; }
		/// <summary>
		/// Metadata (Xml) object for where the data should be broadcast to
		/// </summary>
		public BaseCustomMessageOutput OutputInfo { get; set; }
		#endregion -- Class Properties --

		#region -- Constructor(s) & Destructor --
		/// <summary>
		/// Default Constructor
		/// </summary>
		public CustomMessageViewModel()
		{
			MessageComponents = new List<BaseCustomMessageComponent>();
			// A new template defaults to serial output with comma-delimited packaging.
			OutputInfo = new COMCustomMessageOutput();
			OutputFormat = PackagingFormats.CommaDelimited;
		}

		/// <summary>
		/// Constructor of custom message model with string-provided XML
		/// </summary>
		/// <param name="xml">XML string (or file contents) to parse</param>
		public CustomMessageViewModel(string xml)
		{
			// Unlike the default constructor, OutputInfo and OutputFormat are not preset here.
			// They come only from the XML.
			MessageComponents = new List<BaseCustomMessageComponent>();
			LoadXml(xml);
		}

		/// <summary>
		/// Constructor of custom message model with XElement-provided XML
		/// </summary>
		/// <param name="xml">XElement containing XML to parse</param>
		public CustomMessageViewModel(XElement xml)
		{
			MessageComponents = new List<BaseCustomMessageComponent>();
			LoadXml(xml);
		}

		#endregion -- Constructor(s) & Destructor --

		#region -- Interface Implementations --
		#region -- IXmlObject --
		/// <summary>
		/// Method to get XML for the current custom message model
		/// </summary>
		/// <returns>XML for the current custom message model</returns>
		public XElement GetXml()
		{
			// OutputInfo must be non-null here, and each component must have its text fields set,
			// because XCData rejects null content.
			var result = new XDocument(
					new XElement("CustomMessageTemplate",
						new XAttribute("auto-start", IsAutoStart),
						new XAttribute("output-format", OutputFormat),
						new XElement("MessageComponents",
							MessageComponents.Select(curMC => curMC.GetXml()).ToList()),
						new XElement("Output", OutputInfo.GetXml())
					)
			);

			return result.Root;
		}

		/// <summary>
		/// Method to Load custom message model with XML
		/// </summary>
		/// <param name="xml">XElement containing XML to parse</param>
		public void LoadXml(XElement xml)
		{
			// Any failure below is logged and swallowed, so the template can be left partly
			// loaded. Components added before the failure stay in the list.
			try
			{
				if (xml.Name.LocalName != "CustomMessageTemplate")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// A missing or non-boolean auto-start attribute throws here, so nothing else is
				// loaded.
				IsAutoStart = bool.Parse(xml.Attribute("auto-start").Value);
				// An unknown or missing output-format name leaves OutputFormat unchanged. After
				// the XML constructors that is the enum default, Exact.
				if (Enum.TryParse(xml.Attribute("output-format").Value, out PackagingFormats pkgFormat)) OutputFormat = pkgFormat;

				// Load messageComponents
				if (xml.Element("MessageComponents") != null)
				{
					// Components are appended without clearing the list, so loading twice into the
					// same instance duplicates them. Their order follows the XML element order,
					// not DisplayOrder.
					foreach (var curMCElem in xml.Element("MessageComponents").Elements())
					{
						// An unrecognised component element makes this throw, which aborts loading
						// all later components and the Output element.
						MessageComponents.Add(BaseCustomMessageComponent.GenComponenetFromXML(curMCElem));
					}
				}

				// Load outputInfo
				if (xml.Element("Output") != null)
				{
					// If the Output element is absent, OutputInfo is not assigned. After the XML
					// constructors it then stays null.
					OutputInfo = BaseCustomMessageOutput.GenOutputFromXML(xml.Element("Output"));
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error loading XML into Custom Message Template!");
			}
		}

		/// <summary>
		/// Method to Load custom message model with XML string
		/// </summary>
		/// <param name="xml">String containing XML to process</param>
		public void LoadXml(string xml)
		{
			try
			{
				// Element() on the document only matches when the root itself is
				// CustomMessageTemplate. Any other root passes null on, and the resulting
				// exception is logged by the overload above.
				LoadXml(XDocument.Parse(xml).Element("CustomMessageTemplate"));
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error loading XML into Custom Message Template!");
			}
		}
		#endregion -- IXmlObject --
		#endregion -- Interface Implementations --

		#region -- Methods --
		/// <summary>
		/// Method to set JSON representation of current model
		/// </summary>
		/// <param name="vmJSON">JSON string to save</param>
		public void setModelJSON(string vmJSON)
		{
			_modelAsJSON = vmJSON;
		}

		internal void setSensorNames(DeviceConfigurationModel devCfg, ReferenceModel refModel)
		{
			// Lat/lon components are SensorCustomMessageComponent subclasses, so they are renamed
			// here too.
			foreach (var curSensorComponent in MessageComponents.Where(mc => mc is SensorCustomMessageComponent).Cast<SensorCustomMessageComponent>())
			{
				// The device configuration takes precedence. The reference model is only consulted
				// when devCfg is null or lacks the sensor.
				if (devCfg != null && devCfg.ConfigModels.ContainsKey(curSensorComponent.SourceID))
				{
					// The matched configuration model must implement IDisplayNameObject, otherwise
					// the cast yields null and this line throws.
					curSensorComponent.DisplayName = (devCfg.ConfigModels[curSensorComponent.SourceID] as IDisplayNameObject).DisplayName;
					continue;
				}
				else
				{
					// refModel must be non-null on this path. A sensor found in neither source
					// gets the placeholder name "INVALID SENSOR!".
					curSensorComponent.DisplayName = refModel.DataFieldCategories.Values.FirstOrDefault(dfc => dfc.DataHubSourceID == curSensorComponent.SourceID)?.Name
						?? "INVALID SENSOR!";
				}
			}
		}
		#endregion -- Methods --

		#region -- Nested Classes --
		/// <summary>
		/// IXmlObject 'type' for custom message components
		/// </summary>
		public abstract class BaseCustomMessageComponent : IXmlObject
		{
			/// <value>
			/// Arbitrary GUID for current instance of the message component IXmlObject
			/// </value>
			public Guid ID { get; } = Guid.NewGuid();
			/// <summary>
			/// Display order of the IXmlObject
			/// </summary>
			public int DisplayOrder { get; set; }
			/// <summary>
			/// Type of component (ex. SensorMessageComponent)
			/// </summary>
			public string TypeName { get => GetType().Name; }
			/// <summary>
			/// Value for message
			/// </summary>
			public string MCValue { get => ToString(); }

			/// <summary>
			/// Method to create list of common XML attributes for the 'type' of message component
			/// </summary>
			/// <returns>IEnumerable list of XAttributes</returns>
			protected XAttribute[] genBaseAttributes()
			{
				return new XAttribute[]
				{
					new XAttribute("display-order", DisplayOrder.ToString())
				};
			}

			/// <summary>
			/// Method to get the XML of the message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public abstract XElement GetXml();

			/// <summary>
			/// Method to Load message componenet IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public virtual void LoadXml(XElement xml)
			{
				// display-order is required on every component and must be an integer, otherwise
				// this throws.
				DisplayOrder = int.Parse(xml.Attribute("display-order").Value);
			}
			/// <summary>
			/// Method to Load message componenet IXmlObject with XML string
			/// </summary>
			/// <param name="xml">String containing XML to process</param>
			public void LoadXml(string xml)
			{
				LoadXml(XElement.Parse(xml));
			}

			/// <summary>
			/// Method to implement in child IXmlObject classes to generate current value for message component
			/// </summary>
			/// <returns>String representing the message component's current value</returns>
			public abstract string GenValue();

			/// <summary>
			/// Method to Load message componenet IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal virtual void LoadJson(JToken json)
			{
				// The JSON must carry an integer DisplayOrder.
				DisplayOrder = json["DisplayOrder"].Value<int>();
			}
			/// <summary>
			/// Method to create the right message component from the XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			/// <returns></returns>
			public static BaseCustomMessageComponent GenComponenetFromXML(XElement xml)
			{
				BaseCustomMessageComponent result = null;
				switch (xml.Name.LocalName)
				{
					case "DateTimeComponent":
						result = new DateTimeCustomMessageComponent();
						break;
					case "StringComponent":
						result = new StringCustomMessageComponent();
						break;
					case "SensorComponent":
						// Lat/lon sensors are saved under the same SensorComponent element name.
						// The presence of the format attribute is the only thing that tells them
						// apart.
						if (xml.Attribute("format") != null)
						{
							result = new LatLonSensorCustomMessageComponent();
							break;
						}
						else
						{
							result = new SensorCustomMessageComponent();
							break;
						}
					// This accepts a dedicated element name as well. The lat/lon LoadXml below
					// still requires SensorComponent, so such an element fails there.
					case "LatLonSensorComponent":
						result = new LatLonSensorCustomMessageComponent();
						break;
					case "ControlCharComponent":
						result = new ControlCharCustomMessageComponent();
						break;
				}

				// An element name not listed above leaves result null, and this call then throws
				// to the caller.
				result.LoadXml(xml);

				return result;
			}
			/// <summary>
			/// Method to create the right message component from the JSON
			/// </summary>
			/// <param name="json">JSON token containing parse-able JSON</param>
			/// <returns></returns>
			public static BaseCustomMessageComponent GenComponenetFromJSON(JToken json)
			{
				// Any failure, including an unknown or missing TypeName, is logged and returns
				// null, so callers must handle null.
				BaseCustomMessageComponent result = null;

				try
				{
					switch (json["TypeName"].Value<string>())
					{
						case "DateTimeCustomMessageComponent":
							result = new DateTimeCustomMessageComponent();
							break;
						case "StringCustomMessageComponent":
							result = new StringCustomMessageComponent();
							break;
						case "LatLonSensorCustomMessageComponent":
						case "SensorCustomMessageComponent":
							// The LatLonFormat key, not TypeName, decides between plain and
							// lat/lon sensors. Either TypeName can produce either class.
							if (json["LatLonFormat"] != null)
							{
								result = new LatLonSensorCustomMessageComponent();
								break;
							}
							else
							{
								result = new SensorCustomMessageComponent();
								break;
							}
						case "ControlCharCustomMessageComponent":
							result = new ControlCharCustomMessageComponent();
							break;
					}

					result.LoadJson(json);
				}
				catch (Exception e)
				{
					LogManager.GetCurrentClassLogger().Error(e, "Error generating message component from JSON: {0}", json.ToString());
					return null;
				}

				return result;
			}
		}

		/// <summary>
		/// IXmlObject for Date/Time message component
		/// </summary>
		public class DateTimeCustomMessageComponent : BaseCustomMessageComponent
		{
			/// <summary>
			/// Current format of time
			/// </summary>
			public string Format { get; set; }

			/// <summary>
			/// Method to get the XML for given Date/Time message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public override XElement GetXml()
			{
				return new XElement("DateTimeComponent",
					genBaseAttributes(),
					new XElement("Format",
						new XCData(Format)));
			}

			/// <summary>
			/// Method to Load Date/Time message component IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "DateTimeComponent")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// A Format child is required. First() throws when it is missing.
				Format = xml.Descendants("Format").First().Value;

				// The base attributes are read after the subclass fields. The element-name check
				// runs first, so a wrong element never gets a DisplayOrder.
				base.LoadXml(xml);
			}
			/// <summary>
			/// Method to Load message componenet IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal override void LoadJson(JToken json)
			{
				// In JSON the format is carried in the MCValue key.
				Format = json["MCValue"].Value<string>();
				base.LoadJson(json);
			}

			/// <summary>
			/// Method to convert Date/Time format to user-friendly string
			/// </summary>
			/// <returns>user-friendly Format string</returns>
			public override string ToString()
			{
				// The known format codes map to friendly labels. Any other non-blank format is
				// shown as the raw string, and blank returns Format unchanged.
				if (!string.IsNullOrWhiteSpace(Format))
				{
					switch (Format)
					{
						case "Julian Format":
							return "Julian Date";
						case "Unix Format":
							return "Unix Time";
						case "yyyy-MM-dd":
							return "CALLAREL Date";
						case "u":
							return "CALLAREL Date & Time - Short";
						case "yyyy-MM-ddTHH:mm:ss.fffZ":
							return "CALLAREL Date & Time - Long";
					}
				}

				return Format;
			}

			/// <summary>
			/// Method to print the current time in the 'set' format
			/// </summary>
			/// <returns>String containing current time formatted per 'Format</returns>
			public override string GenValue()
			{
				// All values use UTC. The two named formats are computed specially, and anything
				// else is handed to DateTime.ToString as a .NET format string.
				if (!string.IsNullOrWhiteSpace(Format))
				{
					switch (Format)
					{
						case "Julian Format":
							return DateTime.UtcNow.ToJulianDate().ToString();
						case "Unix Format":
							return DateTime.UtcNow.ToUnixDate(true).ToString();
						default:
							// An invalid custom format string makes ToString throw a
							// FormatException at generation time, not at load time.
							return DateTime.UtcNow.ToString(Format);
					}
				}
				else
				{
					// A blank format falls back to the same pattern as "CALLAREL Date & Time - Long":
					// UTC with milliseconds and a literal Z.
					return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
				}
			}
		}

		/// <summary>
		/// IXmlObject for String message component
		/// </summary>
		public class StringCustomMessageComponent : BaseCustomMessageComponent
		{
			/// <summary>
			/// Current value of the string to print
			/// </summary>
			public string Text { get; set; }

			/// <summary>
			/// Method to get the XML for given String message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public override XElement GetXml()
			{
				return new XElement("StringComponent",
					genBaseAttributes(),
					new XElement("Text",
						new XCData(Text)));
			}

			/// <summary>
			/// Method to Load String message component IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "StringComponent")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// A Text child is required. The CDATA wrapper written by GetXml preserves
				// whitespace and markup characters.
				Text = xml.Descendants("Text").First().Value;

				base.LoadXml(xml);
			}
			/// <summary>
			/// Method to Load message componenet IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal override void LoadJson(JToken json)
			{
				// In JSON the text is carried in the MCValue key.
				Text = json["MCValue"].Value<string>();
				base.LoadJson(json);
			}

			/// <summary>
			/// Method to get the string representation of the text
			/// </summary>
			/// <returns>Current text</returns>
			public override string ToString()
			{
				return Text;
			}

			/// <summary>
			/// Method to print current value of string
			/// </summary>
			/// <returns>String representing the current value of the string message component</returns>
			public override string GenValue()
			{
				return ToString();
			}
		}

		/// <summary>
		/// IXmlObject for Sensor message component
		/// </summary>
		public class SensorCustomMessageComponent : BaseCustomMessageComponent
		{
			/// <summary>
			/// SensorID (GUID) of the sensor
			/// </summary>
			public Guid SourceID { get; set; }
			/// <summary>
			/// (Display) name of the sensor
			/// </summary>
			public string DisplayName { get; set; }

			/// <summary>
			/// Method to get the XML for given Sensor message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public override XElement GetXml()
			{
				return new XElement("SensorComponent",
						genBaseAttributes(),
						new XAttribute("sensor-id", SourceID.ToString()));
			}

			/// <summary>
			/// Method to Load Sensor message component IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "SensorComponent")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// sensor-id must be a valid GUID, otherwise Guid.Parse throws.
				SourceID = Guid.Parse(xml.Attribute("sensor-id").Value);

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to Load message componenet IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal override void LoadJson(JToken json)
			{
				// SourceID must be present as a GUID string. DisplayName is optional and becomes
				// null when absent.
				SourceID = Guid.Parse(json["SourceID"].Value<string>());
				DisplayName = json["DisplayName"]?.Value<string>();
				base.LoadJson(json);
			}

			/// <summary>
			/// Method to print current sensor for this message component
			/// </summary>
			/// <returns>String representing the current sensor</returns>
			public override string ToString()
			{
				// Without a display name the GUID is shown instead, so the label is never blank.
				return string.IsNullOrWhiteSpace(DisplayName) ? SourceID.ToString() : DisplayName;
			}
			
			/// <summary>
			/// Method to print sensor value of this message component
			/// </summary>
			/// <returns>String representing the current sensor value</returns>
			public override string GenValue()
			{
				return ToString();
			}
		}

		/// <summary>
		/// IXmlObject for Lat/Lon Sensor message component
		/// </summary>
		public class LatLonSensorCustomMessageComponent : SensorCustomMessageComponent
		{
			#region -- Class Properties --
			/// <summary>
			/// Lat/Lon display format
			/// </summary>
			public FormatTypes LatLonFormat { get; set; }
			#endregion -- Class Properties --

			#region -- Constructor(s) & Destructor --
			/// <summary>
			/// Default Constructor
			/// </summary>
			public LatLonSensorCustomMessageComponent() : base() { }
			#endregion -- Constructor(s) & Destructor --

			#region -- Public Methods --
			/// <summary>
			/// Method to get the XML for given Lat/Lon Sensor message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public override XElement GetXml()
			{
				// This reuses the plain sensor element and only adds the format attribute. That
				// attribute is what GenComponenetFromXML uses to pick this class.
				var result = base.GetXml();

				result.Add(new XAttribute("format", LatLonFormat.ToString()));

				return result;
			}

			/// <summary>
			/// Method to Load Lat/Lon Sensor message component IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				// This checks for SensorComponent because GetXml writes that name. A
				// LatLonSensorComponent element is rejected here.
				if (xml.Name.LocalName != "SensorComponent")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// format must be an exact enum member name, otherwise Enum.Parse throws.
				LatLonFormat = (FormatTypes)Enum.Parse(typeof(FormatTypes), xml.Attribute("format").Value);

				// The base sensor load repeats the element-name check and then reads sensor-id and
				// display-order.
				base.LoadXml(xml);
			}
			/// <summary>
			/// Method to Load Lat/Lon message component IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal override void LoadJson(JToken json)
			{
				// JSON may hold either the numeric value or the member name. For example "2" gives
				// DecimalDeg and "DegMinSec" gives DegMinSec.
				string jLatLonFormat = json["LatLonFormat"].Value<string>();
				// A numeric value is cast without a range check, so a number outside the enum is
				// stored as-is.
				if (int.TryParse(jLatLonFormat, out int tFormatType))
					LatLonFormat = (FormatTypes)tFormatType;
				else
					LatLonFormat = (FormatTypes)Enum.Parse(typeof(FormatTypes), jLatLonFormat);
				base.LoadJson(json);
			}
			#endregion -- Public Methods --

			#region -- Nested Classes --
			/// <summary>
			/// Format types for Latitude/Longitude
			/// </summary>
			public enum FormatTypes
			{
				/// <summary>
				/// Degrees, Minutes, Seconds format
				/// </summary>
				DegMinSec,
				/// <summary>
				/// Degrees, Decimal-Minutes format
				/// </summary>
				DegDecMin,
				/// <summary>
				/// Decimal-Degrees format
				/// </summary>
				DecimalDeg,
				/// <summary>
				/// no conversion - raw value
				/// </summary>
				exact,
			}
			#endregion -- Nested Classes --
		}

		/// <summary>
		/// IXmlObject object for Control Character message component
		/// </summary>
		public class ControlCharCustomMessageComponent : BaseCustomMessageComponent
		{
			/// <value>
			/// Default value for control character - CR
			/// </value>
			private int _asciiCode = 13;
			/// <summary>
			/// ASCII Code of control character
			/// </summary>
			[Key]
			public int AsciiCode
			{
				// The backing field defaults to 13 (CR), so a component built with the default
				// constructor is valid before any code is set.
				get => _asciiCode;
				set
				{
					// Only the C0 control range 0–31 is accepted. Anything else throws, which also
					// aborts XML and JSON loading of this component.
					if (value >= 0 && value <= 31)
					{
						_asciiCode = value;
						// Abbreviation follows the code automatically and is null when
						// ControlCharacters has no member with that value.
						Abbreviation = Enum.GetName(typeof(ControlCharacters), _asciiCode);
					}
					else
					{
						throw new ArgumentOutOfRangeException("Invalid character specified as control character!");
					}
				}
			}
			/// <summary>
			/// Current value of control character
			/// </summary>
			public char CntlChar { get => (char)AsciiCode; set => AsciiCode = value; }
			/// <summary>
			/// Abbreviation of control character
			/// </summary>
			public string Abbreviation { get; private set; }
			/// <summary>
			/// Name of control chracter
			/// </summary>
			public string Name { get; set; }
			/// <summary>
			/// Description of the control character
			/// </summary>
			public string Description { get; set; }

			/// <summary>
			/// Default Constructor
			/// </summary>
			public ControlCharCustomMessageComponent() { }

			/// <summary>
			/// Constructor with passed parameters
			/// </summary>
			/// <param name="dec">Decimal code for control character</param>
			/// <param name="name">Name of control chracter</param>
			/// <param name="desc">Description of the control character</param>
			public ControlCharCustomMessageComponent(int dec, string name, string desc)
			{
				// This goes through the property setter, so dec must be within 0–31 or
				// construction throws.
				AsciiCode = dec;
				Name = name;
				Description = desc;
			}

			/// <summary>
			/// Method to get the XML for given Control Character message component
			/// </summary>
			/// <returns>XML for the message component</returns>
			public override XElement GetXml()
			{
				return new XElement("ControlCharComponent",
					genBaseAttributes(),
					new XAttribute("ascii_code", AsciiCode));
			}

			/// <summary>
			/// Method to Load Control Character message component IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "ControlCharComponent")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// ascii_code is stored as a decimal number, for example 13 for CR or 10 for LF.
				AsciiCode = int.Parse(xml.Attribute("ascii_code").Value);

				base.LoadXml(xml);
			}
			/// <summary>
			/// Method to Load Control Character message componenet IXmlObject with JSON
			/// </summary>
			/// <param name="json">JToken containing JSON to parse</param>
			internal override void LoadJson(JToken json)
			{
				// The JSON key for the code is "Code", unlike the XML attribute name.
				AsciiCode = json["Code"].Value<int>();
				base.LoadJson(json);
			}

			/// <summary>
			/// Method to get the string representation of the control character
			/// </summary>
			/// <returns>String representing the control character</returns>
			public override string ToString()
			{
				// This label depends on ControlCharacters having a member for the current code.
				return ((ControlCharacters)AsciiCode).GetDisplayName();
			}


			/// <summary>
			/// Method to Get Control Character as char string
			/// </summary>
			/// <returns>String from char value of control character</returns>
			public override string GenValue()
			{
				// This emits the raw character itself. For example, code 13 produces a
				// one-character string containing a carriage return.
				return $"{CntlChar}";
			}

			/// <summary>
			/// Method to generate list of Control Character message component IXmlObject for all possible control chars
			/// </summary>
			/// <returns>IEnumerable list of Control Character message component IXmlObjects</returns>
			public static IEnumerable<ControlCharCustomMessageComponent> GetControlCharacterOptions()
			{
				List<ControlCharCustomMessageComponent> result = new List<ControlCharCustomMessageComponent>();

				foreach (ControlCharacters curCntlChr in Enum.GetValues(typeof(ControlCharacters)))
				{
					// Every ControlCharacters value must lie in 0–31, otherwise the constructor
					// throws while building the list.
					result.Add(new ControlCharCustomMessageComponent((int)curCntlChr, curCntlChr.GetDisplayName(), curCntlChr.GetDescription(false)));
				}

				return result;
			}
		}
		/// <summary>
		/// IXmlObject for output for message
		/// </summary>
		public abstract class BaseCustomMessageOutput : IXmlObject
		{
			/// <summary>
			/// Port to publish message out (if applicable)
			/// </summary>
			public virtual int Port { get; set; }
			/// <summary>
			/// Update rate of the message
			/// </summary>
			[Range(1, Int32.MaxValue, ErrorMessage = "Please specify a valid update interval.")]
			public int UpdateRate_seconds { get; set; }

			/// <summary>
			/// Method to create list of common XML attributes for output
			/// </summary>
			/// <returns>IEnumerable list of XAttributes</returns>
			protected XAttribute[] genBaseAttributes()
			{
				// Every output writes both attributes. Outputs whose Port getter returns -1
				// therefore save port="-1".
				return new XAttribute[]
				{
					new XAttribute("port", Port.ToString()),
					new XAttribute("update-rate", UpdateRate_seconds.ToString())
				};
			}

			/// <summary>
			/// Method to get the XML of output
			/// </summary>
			/// <returns>XML for output</returns>
			public abstract XElement GetXml();

			/// <summary>
			/// Method to Load custom message output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public virtual void LoadXml(XElement xml)
			{
				// Both attributes are required for every output type and must be integers. Port is
				// read even for outputs that ignore it.
				Port = int.Parse(xml.Attribute("port").Value);
				UpdateRate_seconds = int.Parse(xml.Attribute("update-rate").Value);
			}
			/// <summary>
			/// Method to Load custom message output IXmlObject with XML string
			/// </summary>
			/// <param name="xml">String containing XML to process</param>
			public void LoadXml(string xml)
			{
				LoadXml(XElement.Parse(xml));
			}

			/// <summary>
			/// Method to parse XML into the output information
			/// </summary>
			/// <param name="xml">XElement of xml to parse</param>
			/// <returns>BaseCustomMessageOutput which represents the message output</returns>
			public static BaseCustomMessageOutput GenOutputFromXML(XElement xml)
			{
				BaseCustomMessageOutput result = null;

				// The first descendant element under Output is taken as the output definition. An
				// empty Output element makes First() throw.
				xml = xml.Descendants().First();
				switch (xml.Name.LocalName)
				{
					case "COMMessageOutput":
						result = new COMCustomMessageOutput();
						break;
					case "IPMessageOutput":
						result = new IPCustomMessageOutput();
						break;
					case "SignalRMessageOutput":
						result = new SignalRCustomMessageOutput();
						break;
					case "EmailMessageOutput":
						result = new EmailCustomMessageOutput();
						break;
					case "FileMessageOutput":
						result = new FileCustomMessageOutput();
						break;
					case "HttpPostMessageOutput":
						result = new HttpPostCustomMessageOutput();
						break;
				}
				// An output element name not listed above leaves result null, and this call then
				// throws to the caller.
				result.LoadXml(xml);

				return result;
			}
		}

		/// <summary>
		/// Output information for a COM-Port/Serial connection (such as Alarm Panel)
		/// </summary>
		public class COMCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// Specifies baud (bits per second) for serial output
			/// </summary>
			public int BaudRate { get; set; }
			/// <summary>
			/// Specifies parity for serial output
			/// </summary>
			public System.IO.Ports.Parity Parity { get; set; }
			/// <summary>
			/// Specifies stop bits for serial output
			/// </summary>
			public System.IO.Ports.StopBits StopBits { get; set; }
			/// <summary>
			/// Specifies data bits per character for serial output
			/// </summary>
			public int DataBits { get; set; }

			/// <summary>
			/// Method to get the XML of serial output
			/// </summary>
			/// <returns>XML for serial output</returns>
			public override XElement GetXml()
			{
				return new XElement("COMMessageOutput",
						genBaseAttributes(),
						new XAttribute("baud", BaudRate),
						new XAttribute("parity", Parity),
						new XAttribute("stop-bits", StopBits),
						new XAttribute("data-bits", DataBits));
			}

			/// <summary>
			/// Method to Load serial output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "COMMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				BaudRate = int.Parse(xml.Attribute("baud").Value);
				// parity and stop-bits must be exact System.IO.Ports enum names as written by
				// GetXml, otherwise Enum.Parse throws.
				Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), xml.Attribute("parity").Value);
				StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), xml.Attribute("stop-bits").Value);
				DataBits = int.Parse(xml.Attribute("data-bits").Value);

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of serial output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				return "COM / Serial";
			}
		}
		/// <summary>
		/// IP Output information (TCP and multiple UDP options)
		/// </summary>
		public class IPCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// IP Protocol options
			/// </summary>
			public enum IPProtocol
			{
				/// <summary>
				/// TCP/IP
				/// </summary>
				TCP,
				/// <summary>
				/// UDP/IP - Unicast
				/// </summary>
				UDP,
				/// <summary>
				/// UDP/IP - Broadcast
				/// </summary>
				UDPBroadcast,
				/// <summary>
				/// UDP/IP - Multicast
				/// </summary>
				UDPMulticast
			}
			/// <summary>
			/// Protocol for IP output
			/// </summary>
			public IPProtocol Protocol { get; set; }

			/// <value>
			/// IP address destination of multicast output (if applicable)
			/// </value>
			private System.Net.IPAddress _ipMulticast = System.Net.IPAddress.Parse("224.0.0.0");

			/// <value>
			/// IP address destination of direct output (if applicable)
			/// </value>
			private System.Net.IPAddress _ipDirect = System.Net.IPAddress.Parse("10.0.0.1");

			/// <summary>
			/// IP address destination of multicast output, as a string
			/// </summary>
			public string IPMulticast
			{
				get
				{
					return _ipMulticast.ToString();
				}
				set
				{
					// The address is parsed right away, so an invalid string throws
					// FormatException from the setter.
					_ipMulticast = System.Net.IPAddress.Parse(value);
				}
			}
			/// <summary>
			/// IP address destination of direct output, as a string
			/// </summary>
			public string IPDirect
			{
				get
				{
					return _ipDirect.ToString();
				}
				set
				{
					// The address is parsed right away, so an invalid string throws
					// FormatException from the setter.
					_ipDirect = System.Net.IPAddress.Parse(value);
				}
			}
			/// <summary>
			/// Whether to enable UDP IP Direct
			/// </summary>
			public bool EnabledUdpIP { get; set; }

			/// <summary>
			/// Default Constructor
			/// </summary>
			public IPCustomMessageOutput()
			{
				// IP outputs start on port 1024. The other outputs keep the int default until
				// loaded.
				Port = 1024;
			}

			/// <summary>
			/// Method to get the XML of IP output
			/// </summary>
			/// <returns>XElement representing the output</returns>
			public override XElement GetXml()
			{
				// Only unicast UDP and multicast save an address. TCP and broadcast save none, so
				// the default addresses are kept on reload.
				switch (Protocol)
				{
					case IPProtocol.UDP:
						return new XElement("IPMessageOutput",
										genBaseAttributes(),
										new XAttribute("ip", IPDirect),
										new XAttribute("enable_ip", EnabledUdpIP),
										new XAttribute("protocol", Protocol));
					// Only the multicast address is written here. The direct address and the
					// enable flag are not saved for multicast.
					case IPProtocol.UDPMulticast:
						return new XElement("IPMessageOutput",
										genBaseAttributes(),
										new XAttribute("ip", IPMulticast),
										new XAttribute("protocol", Protocol));
					default:
						return new XElement("IPMessageOutput",
										genBaseAttributes(),
										new XAttribute("protocol", Protocol));
				}
			}

			/// <summary>
			/// Method to Load IP output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "IPMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// protocol must be an exact IPProtocol name, otherwise Enum.Parse throws.
				Protocol = (IPProtocol)Enum.Parse(typeof(IPProtocol), xml.Attribute("protocol").Value);

				switch (Protocol)
				{
					case IPProtocol.UDP:
						// An ip attribute is required for unicast UDP.
						IPDirect = xml.Attribute("ip").Value;
						if (xml.Attribute("enable_ip") != null)
						{
							EnabledUdpIP = bool.Parse(xml.Attribute("enable_ip").Value);
						}
						else
						{
							//some older configs do not have this setting
							EnabledUdpIP = false;
						}
						break;
					case IPProtocol.UDPMulticast:
						// For multicast the same ip attribute holds the multicast address.
						IPMulticast = xml.Attribute("ip").Value;
						break;
				}

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of IP output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				switch (Protocol)
				{
					case IPProtocol.TCP:
						return "TCP/IP";
					case IPProtocol.UDP:
						return "UDP/IP";
					case IPProtocol.UDPBroadcast:
						return "UDP/IP - Broadcast";
					case IPProtocol.UDPMulticast:
						return "UDP/IP - Multicast";
					default:
						return "IP?";
				}
			}
		}

		/// <summary>
		/// SignalR based output for Custom Message Reader
		/// </summary>
		public class SignalRCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// Port is not applicable for SignalR output
			/// </summary>
			public override int Port { get => -1; set => base.Port = value; }

			/// <summary>
			/// Method to get the XML of SignalR output
			/// </summary>
			/// <returns>XML for SignalR output</returns>
			public override XElement GetXml()
			{
				// The port attribute is always written as -1 here, because the overridden getter
				// ignores any stored value.
				return new XElement("SignalRMessageOutput", genBaseAttributes());
			}

			/// <summary>
			/// Method to Load SignalR output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "SignalRMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of SignalR output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				return "SignalR";
			}
		}

		/// <summary>
		/// Email (SMTP) based output for Custom Message Reader
		/// </summary>
		public class EmailCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// Port is not applicable for Email output
			/// </summary>
			public override int Port { get => -1; set => base.Port = value; }

			/// <summary>
			/// Who to send email to (To: email address)
			/// </summary>
			[Required(AllowEmptyStrings = false,
			ErrorMessage = "Invalid To Address specified")]
			public string To { get; set; }

			/// <summary>
			/// Email subject
			/// </summary>
			[Required(AllowEmptyStrings = false,
			ErrorMessage = "Invalid Subject specified")]
			public string Subject { get; set; }

			/// <summary>
			/// Whether to send email as Attachment or content
			/// </summary>
			public bool AsAttachment { get; set; } = true;

			/// <summary>
			/// Method to get the XML of Email (SMTP) output
			/// </summary>
			/// <returns>XML for Email output</returns>
			public override XElement GetXml()
			{
				// To and Subject must be set before saving, since XAttribute and XCData reject
				// null.
				return new XElement("EmailMessageOutput",
					genBaseAttributes(),
					new XAttribute("to", To),
					new XAttribute("as-attachment", AsAttachment),
					new XElement("Subject", new XCData(Subject)));
			}

			/// <summary>
			/// Method to Load Email output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "EmailMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				To = xml.Attribute("to").Value;
				Subject = xml.Descendants("Subject").FirstOrDefault().Value;
				// A missing or non-boolean as-attachment value keeps the current setting, which
				// defaults to true.
				if (bool.TryParse(xml.Attribute("as-attachment")?.Value, out bool asAttach)) AsAttachment = asAttach;

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of Email (SMTP) output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				return "Email";
			}
		}

		/// <summary>
		/// File based output for Custom Message Reader
		/// </summary>
		public class FileCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// Port is not applicable for File output
			/// </summary>
			public override int Port { get => -1; set => base.Port = value; }

			/// <summary>
			/// File path where outputted file will be saved to
			/// </summary>
			[Required(AllowEmptyStrings = false,
			ErrorMessage = "Invalid File path specified")]
			public string FilePath { get; set; }

			/// <summary>
			/// Method to get the XML of File output
			/// </summary>
			/// <returns>XML for File output</returns>
			public override XElement GetXml()
			{
				// FilePath must be set before saving, since XCData rejects null.
				return new XElement("FileMessageOutput",
					genBaseAttributes(),
					new XElement("Path", new XCData(FilePath)));
			}

			/// <summary>
			/// Method to Load File output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "FileMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// The path is read from CDATA, so backslashes and spaces survive the round trip
				// unchanged.
				FilePath = xml.Descendants("Path").FirstOrDefault().Value;

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of File output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				return "File";
			}
		}

		/// <summary>
		/// HTTP POST based output for Custom Message Reader
		/// </summary>
		public class HttpPostCustomMessageOutput : BaseCustomMessageOutput
		{
			/// <summary>
			/// URL target for HTTP POST to
			/// </summary>
			[Required(AllowEmptyStrings = false,
			ErrorMessage = "Invalid target URL specified")]
			public string Url { get; set; }

			/// <summary>
			/// Method to get the XML of HTTP POST output
			/// </summary>
			/// <returns>XML for HTTP POST output</returns>
			public override XElement GetXml()
			{
				// Url must be set before saving, since XCData rejects null. The CDATA wrapper
				// keeps query characters such as & unescaped.
				return new XElement("HttpPostMessageOutput",
					genBaseAttributes(),
					new XElement("Url", new XCData(Url)));
			}

			/// <summary>
			/// Method to Load HTTP POST output IXmlObject with XML
			/// </summary>
			/// <param name="xml">XElement containing XML to parse</param>
			public override void LoadXml(XElement xml)
			{
				if (xml.Name.LocalName != "HttpPostMessageOutput")
					throw new ArgumentException("Invalid XML element, unable to parse!");

				// The URL is read back from the CDATA child written by GetXml.
				Url = xml.Descendants("Url").FirstOrDefault().Value;

				base.LoadXml(xml);
			}

			/// <summary>
			/// Method to get string representation of HTTP POST output
			/// </summary>
			/// <returns>String representing output</returns>
			public override string ToString()
			{
				return "HTTP POST";
			}
		}

		/// <summary>
		/// Format types for custom message outputs
		/// </summary>
		public enum PackagingFormats
		{
			/// <summary>
			/// Exact ordering of data (transformers - ex. @"\@Format(PPP.PPPPPP,7)")
			/// </summary>
			Exact,
			/// <summary>
			/// Comma-delimited ordering of data
			/// </summary>
			CommaDelimited,
			/// <summary>
			/// Tab-delimited ordering of data
			/// </summary>
			TabDelimited,
			/// <summary>
			/// JSON representation of data
			/// </summary>
			JSON,
			/// <summary>
			/// XML representation of data
			/// </summary>
			XML
		}
		#endregion -- Nested Classes --
	}
}
