/*
 * Keeps one process-wide cache of reference tables read through the callarelEntities context, each
 * turned into immutable dictionaries, sets or lists of wrapper models, mostly keyed by database
 * id. The private constructor runs only through the Lazy behind Instance. It first reads a few
 * values eagerly with one context: the database version, per-table id lists, .NET format strings,
 * and the application and schema versions. It then registers a Lazy loader for every other
 * collection. Each loader opens its own context the first time its property is read, fills a plain
 * Dictionary and freezes it, so later reads run no query. Some loaders read other loaders'
 * results, and several row converters consult RefTableToOtherItemID, so that map must be set
 * before any loader runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Entity;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Extensions;
using CALLAREL.Spatial;
using CALLAREL.Units;
using CALLAREL.Validation;
using static System.String;

namespace CALLAREL.CFEModel.Models {

    /// <summary>
    /// Holds the current <see cref="Instance"/> of the reference data
    /// that can be used as a top-down source for model configurations.
    /// </summary>
    public sealed class ReferenceModel {

        private static readonly object _lock = new object();
        /// <summary>
        /// Class logger. The constructor writes one trace entry through it, and because
        /// construction goes through the Lazy below, that entry appears at most once per process.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Uses the default thread-safety mode of Lazy. The first thread to read Instance runs the
        /// private constructor while other threads wait, and every later read returns the same
        /// object. If the constructor throws, for example when not exactly one schema row is
        /// current, the Lazy caches that exception and every later read of Instance rethrows it
        /// instead of retrying.
        /// </summary>
        private static readonly Lazy<ReferenceModel> _lazyInstance = new Lazy<ReferenceModel>(() => new ReferenceModel());

        /// <summary>
        /// Each Lazy field here stays null until loadLazyProperties assigns it at the end of the
        /// constructor. Its factory runs on the first read of the matching public property, queries
        /// its table through a fresh context, and the frozen result is reused for the life of the
        /// instance. A factory that throws leaves its Lazy holding that exception, so the property
        /// keeps throwing on every read.
        /// </summary>
        private Lazy<ImmutableDictionary<int, ShipModel>> _ships;
        private Lazy<ImmutableDictionary<int, PhysicalDeviceTypeModel>> _physicalDeviceTypes;
        private Lazy<ImmutableDictionary<int, ParityModel>> _parities;
        private Lazy<ImmutableDictionary<int, BaudRateModel>> _baudRates;
        private Lazy<ImmutableDictionary<int, DataBitsModel>> _dataBits;
        private Lazy<ImmutableDictionary<int, StopBitsModel>> _stopBits;
        private Lazy<ImmutableDictionary<int, FlowControlModel>> _flowControls;
        private Lazy<ImmutableDictionary<int, AsciiCharacterModel>> _asciiCharacters;
        private Lazy<ImmutableDictionary<int, RefModel>> _networkProtocols;
        private Lazy<ImmutableDictionary<int, MathematicOperatorModel>> _mathematicOperators;
        private Lazy<ImmutableDictionary<int, UERefModel>> _manufacturers;
        private Lazy<ImmutableDictionary<int, DeviceModelModel>> _modelNos;
        private Lazy<ImmutableDictionary<int, UnitsModel>> _units;
        private Lazy<ImmutableDictionary<int, RefModel>> _unitsTypes;
        private Lazy<ImmutableDictionary<int, DataFieldCatModel>> _dataFieldCategories;
        /// <summary>
        /// Keyed by Guid rather than int. Its factory runs no query of its own; it filters the
        /// already loaded DataFieldCategories, so reading it first forces that collection to load.
        /// </summary>
        private Lazy<ImmutableDictionary<Guid, DataFieldCatModel>> _dataHubCategorySources;
        private Lazy<ImmutableDictionary<int, RefModel>> _refDataSourceChangedReasons;
        private Lazy<ImmutableDictionary<int, LatLonFormatModel>> _latitudeFormats;
        private Lazy<ImmutableDictionary<int, LatLonFormatModel>> _longitudeFormats;
        private Lazy<ImmutableDictionary<int, RefModel>> _datetimeValueFormats;
        private Lazy<ImmutableDictionary<int, RefModel>> _timeValueFormats;
        private Lazy<ImmutableDictionary<int, RefModel>> _windDirectionConventions;
        private Lazy<ImmutableDictionary<int, RefModel>> _pressAdjustedToSeaLevels;
        private Lazy<ImmutableDictionary<int, RefModel>> _radiometerDirections;
        private Lazy<ImmutableDictionary<int, RefModel>> _locations;
        private Lazy<ImmutableDictionary<int, RefModel>> _measRefSystems;
        private Lazy<ImmutableDictionary<int, RefModel>> _templateTypes;
        private Lazy<ImmutableDictionary<int, ReferenceTemplateModel>> _referenceTemplates;
        private Lazy<ImmutableDictionary<int, RefModel>> _averageTypes;
        private Lazy<ImmutableDictionary<int, UERefModel>> _sentenceLabels;
        private Lazy<ImmutableDictionary<int, RefModel>> _sentenceLabelTalkers;
        private Lazy<ImmutableDictionary<int, RefModel>> _sentenceLabelTypes;
        private Lazy<ImmutableDictionary<int, MocModel>> _mocs;
        private Lazy<ImmutableDictionary<int, RefModel>> _calculationFunctionCategories;
        private Lazy<ImmutableDictionary<int, CalculationFunctionModel>> _calculationFunctions;
        private Lazy<ImmutableDictionary<int, CalculationFunctionParameterModel>> _calculationFunctionParameters;
        private Lazy<ImmutableDictionary<int, MathFunctionModel>> _mathFunctions;
        private Lazy<ImmutableDictionary<int, MathFunctionParameterModel>> _mathFunctionParameters;
        /// <summary>
        /// The permissions table is loaded twice, once keyed by permission_name and once by
        /// permission_id. In this name-keyed copy, two rows sharing a name would make
        /// Dictionary.Add throw and fail the whole load.
        /// </summary>
        private Lazy<ImmutableDictionary<string, RefModel>> _permissionByName;
        private Lazy<ImmutableDictionary<int, RefModel>> _permissionById;
        private Lazy<ImmutableDictionary<int, RefModel>> _qualityInputCategories;
        private Lazy<ImmutableDictionary<int, RefModel>> _qualityAlertTypes;
        private Lazy<ImmutableDictionary<int, QualityFunctionModel>> _qualityFunctions;
        private Lazy<ImmutableDictionary<int, QualityFunctionParameterModel>> _qualityFunctionParameters;
        private Lazy<ImmutableDictionary<int, RefModel>> _qualitySeverities;
        private Lazy<ImmutableDictionary<int, CountryModel>> _countries;
        private Lazy<ImmutableDictionary<int, PortModel>> _ports;
        /// <summary>
        /// Plain code-to-name strings from vessel_type, with no wrapper model, so a lookup gives
        /// the name text directly.
        /// </summary>
        private Lazy<ImmutableDictionary<string, string>> _vesselTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _gisTriggerTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _gisTriggerDirections;
        private Lazy<ImmutableDictionary<int, RefModel>> _triggerActionTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _netcdfExportStatuses;
        private Lazy<ImmutableDictionary<int, RefModel>> _netcdfExportTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _timeServerProtocols;
        /// <summary>
        /// Sets rather than dictionaries, because only membership matters. Duplicate values in the
        /// source table collapse into one entry.
        /// </summary>
        private Lazy<ImmutableHashSet<byte>> _numericPrecisions;
        private Lazy<ImmutableHashSet<string>> _sentenceLabelStartChars;
        /// <summary>
        /// A list rather than a dictionary, so it keeps every alias row. One ship id can appear
        /// several times, and finding a code means scanning the list.
        /// </summary>
        private Lazy<ImmutableList<ShipCodeAliasModel>> _shipCodeAliases;
        /// <summary>
        /// Built from entries written in code, not from one table. Only the Help texts come from
        /// the database, read from three different type tables.
        /// </summary>
        private Lazy<ImmutableDictionary<ConcreteType, ConfigModelTypeMetadata>> _concreteTypeMetadata;
        private Lazy<ImmutableDictionary<int, RefModel>> _configModelTemplateTypes;
        private Lazy<ImmutableDictionary<int, ConfigModelTemplateModel>> _configModelTemplates;
        private Lazy<ImmutableDictionary<int, RefModel>> _cruiseActivityTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _dataErrorTypes;
        private Lazy<ImmutableDictionary<int, RefModel>> _dataOperations;
        private Lazy<ImmutableDictionary<int, RefModel>> _dataStates;
        private Lazy<ImmutableDictionary<int, TimeZoneModel>> _timeZones;
        private Lazy<ImmutableDictionary<int, QualityDefaultRangeModel>> _qualityDefaultRanges;
        private Lazy<ImmutableDictionary<int, QualityDefinitionDataFieldModel>> _qualityDefinitionDataFields;
        private Lazy<ImmutableDictionary<int, RefModel>> _ignorePortReasons;
        private Lazy<ImmutableDictionary<int, ConfigXmlSchemaDefModel>> _configXmlSchemaDefs;
        /// <summary>
        /// The list of user-editable reference properties. Its factory reads
        /// PropertyNameToXmlElementName, so it depends on the mapping list below.
        /// </summary>
        private Lazy<ImmutableList<UserEditableRefProperty>> _userEditableRefProperties;
        /// <summary>
        /// The single source for both name dictionaries that follow. It is a mutable List, but only
        /// the two factories read it, and each turns it into an immutable dictionary.
        /// </summary>
        private Lazy<List<PropertyToElementMapping>> _mappingSource;
        private Lazy<ImmutableDictionary<string, PropertyChangeData>> _propertyNameToXmlElementName;
        private Lazy<ImmutableDictionary<string, PropertyChangeData>> _xmlElementNameToPropertyName;

        /// <summary>
        /// A ReferenceModel instance, that is treated as a singleton, backing the <see cref="Instance"/> singleton property.
        /// </summary>
        [JsonProperty("_instance")]
        public static ReferenceModel Instance { get { return _lazyInstance.Value; } }


        /// <summary>
        /// Fixed text exposed as const. Because the values are const, they are copied into each
        /// calling assembly at compile time, so changing one needs those callers rebuilt before
        /// they see the new text.
        /// </summary>
        public const string CalculatedDataFieldName = "Calculated Field";
        public const string CalculationBaseDataFieldName = "Base Data Field";
        public const string NotInstalledSubCatName = "Not Installed";
        public const string UnknownSubCatName = "Unknown";

        /// <summary>
        /// A const sentence-label text. Like the other constants here, callers that compare against
        /// it use this exact string, including its leading dollar sign and upper case.
        /// </summary>
        public const string DerivedSentenceLabel = "$DERIV";

        /// <summary>
        /// A private settings map that starts empty. It is not filled by any code in this class.
        /// </summary>
        private Dictionary<string, string> _applicationSettings = new Dictionary<string, string>();

        /// <summary>
        /// Names of two user-setting keys. As const strings they are compiled into callers as
        /// literals, so every reader and writer of a setting uses the same spelling and case.
        /// </summary>
        public const string UserSetting_UseDisplayNamesKey = "UseDisplayNamesForID";
        public const string UserSetting_HideCfeValWarningsKey = "HideCfeValWarnings";

        #region DateTimeFormat Strings
        /// <summary>
        /// A custom format in which the unquoted T and Z are not specifiers and are written as
        /// literal characters, and fff gives milliseconds. For example, 14:05:09.123 on 2 March is
        /// written as "…-03-02T14:05:09.123Z". The Z is written whatever the DateTime's Kind is, so
        /// only a UTC value gives a truthful text.
        /// </summary>
        public const string CallarelDateTimeFormatLong = "yyyy-MM-ddTHH:mm:ss.fffZ";
        /// <summary>
        /// "u" is the standard universal sortable pattern, which gives "yyyy-MM-dd HH:mm:ssZ" with
        /// whole seconds. It does not convert the value to UTC first, so the same UTC rule applies.
        /// </summary>
        public const string CallarelDateTimeFormatShort = "u";
        /// <summary>
        /// A date-only pattern with no time part. For example, 2 March gives "…-03-02".
        /// </summary>
        public const string CallarelDateFormat = "yyyy-MM-dd";
        
        /// <summary>
        /// Patterns for use in file names, with no dashes, colons, spaces or dot. For example,
        /// 14:05:09.123 on 2 March gives "…0302140509123Z" with the long pattern. The short pattern
        /// drops the three millisecond digits.
        /// </summary>
        public const string CallarelDateTimeFilenameFormatLong = "yyyyMMddHHmmssfffZ";
        public const string CallarelDateTimeFilenameFormatShort = "yyyyMMddHHmmssZ";

        /// <summary>
        /// "o" is the standard round-trip pattern. It writes seven fraction digits plus offset or
        /// Kind information, unlike the long CALLAREL pattern above, which keeps only milliseconds.
        /// </summary>
        public const string IsoDateTimeFormat = "o";

        /// <summary>
        /// These three statics are set once by the static constructor, before any instance exists.
        /// They are public and not readonly, so any code can overwrite them afterwards.
        /// </summary>
        public static DateTime MaxDateTimeValueMySql;
        public static Guid LocalSystemClockTimeSourceID;
        public static Guid SYSTEM_Account_UserID;

        /// <summary>
        /// Runs before the first use of any static member, including Instance. It therefore
        /// finishes before the private instance constructor runs. If it throws, every use of
        /// ReferenceModel fails with TypeInitializationException.
        /// </summary>
        static ReferenceModel() {
            // DateTime.MaxValue has Kind Unspecified, so ToUniversalTime on the next line treats
            // it as local time when converting.
            var max = DateTime.MaxValue;
            max = max.ToUniversalTime();
            // This is a round trip through the long CALLAREL format. It keeps only millisecond
            // precision, so the ticks below one millisecond of MaxValue are dropped. The result is
            // a maximum that survives writing to and reading from the database in that format.
            MaxDateTimeValueMySql = DateTime.Parse(max.ToString(CallarelDateTimeFormatLong));

            // Parsed from fixed text. If the text were changed to an invalid form, Guid.Parse
            // would throw inside the static constructor and make the whole type unusable. Code
            // that matches data against these ids compares Guids by value, so it depends on this
            // exact text.
            LocalSystemClockTimeSourceID = Guid.Parse("ce438c9a-f62b-4ebd-b4e7-21c57a1eda89");

            SYSTEM_Account_UserID = Guid.Parse("c1492d44-41e9-47e2-b8fc-ee7a1908c708");
        }
        #endregion DateTimeFormat Strings

        #region ImageUrl Constants
        /// <summary>
        /// Root-relative image paths. The leading slash makes each path resolve against the site
        /// root, not against the current page's folder.
        /// </summary>
        public const string CategoryImageUrl = "/Content/images/Category.ico";
        public const string SubCategoryImageUrl = "/Content/images/SubCategory.png";

        public const string InstallationImageUrl = "/Content/images/Installation.png";

        public const string CalculatedInterfaceImageUrl = "/Content/images/Calculated.png";
        public const string SensorInterfaceImageUrl = "/Content/images/SensorInterface.png";
        public const string MessageDefinitionImageUrl = "/Content/images/MessageDef.png";
        public const string DataFieldDefinitionImageUrl = "/Content/images/DataFieldDef.png";

        public const string PhysicalDeviceImageUrl = "/Content/images/PhysicalDevice.png";
        public const string DeviceImageImageUrl = "/Content/images/DeviceImage.png"; 

        /// <summary>
        /// Client-side template text. When DisplayBold is strictly true, the item's Text is wrapped
        /// in a bold span; otherwise Text is written plain, padded with spaces. The #...# blocks
        /// hold template logic, and #: writes the Text value.
        /// </summary>
        public const string RefItemViewModelDisplayBoldTemplate = "#if(DisplayBold != null && DisplayBold === true) {#<span style=\"font-weight:bold\">#:Text#</span>#} else {# #:Text# #}#";
        #endregion ImageUrl Constants

        #region Data model POCO wrapped classes
        /// <summary>
        /// The first read queries ship together with its moc row and builds one ShipModel per row,
        /// keyed by ship_id. Later reads return the same frozen dictionary.
        /// </summary>
        public ImmutableDictionary<int, ShipModel> Ships => _ships.Value;

        /// <summary>
        /// The first read builds device types through getPhysicalDeviceTypeModel. That makes it
        /// depend on RefTableToOtherItemID and on the exact "Time Server" type name.
        /// </summary>
        public ImmutableDictionary<int, PhysicalDeviceTypeModel> PhysicalDeviceTypes => _physicalDeviceTypes.Value;
        public ImmutableDictionary<int, ParityModel> Parities => _parities.Value;
        public ImmutableDictionary<int, BaudRateModel> BaudRates => _baudRates.Value;
        public ImmutableDictionary<int, DataBitsModel> DataBits => _dataBits.Value;
        public ImmutableDictionary<int, StopBitsModel> StopBits => _stopBits.Value;
        public ImmutableDictionary<int, FlowControlModel> FlowControls => _flowControls.Value;
        public ImmutableDictionary<int, AsciiCharacterModel> AsciiCharacters => _asciiCharacters.Value;
        public ImmutableDictionary<int, RefModel> NetworkProtocols => _networkProtocols.Value; // UDP and TCP
        public ImmutableDictionary<int, MathematicOperatorModel> MathematicOperators => _mathematicOperators.Value;
        public ImmutableDictionary<int, UERefModel> Manufacturers => _manufacturers.Value;
        /// <summary>
        /// Models keyed by model_id. Their display names and removable flags come from the
        /// manufacturers' model ids captured in RefTableToOtherItemID["model"].
        /// </summary>
        public ImmutableDictionary<int, DeviceModelModel> ModelNos => _modelNos.Value;
        /// <summary>
        /// Units keyed by units_id. Each unit carries its units type and the data field categories
        /// of that type, loaded in the same query.
        /// </summary>
        public ImmutableDictionary<int, UnitsModel> Units => _units.Value;
        public ImmutableDictionary<int, RefModel> UnitsTypes => _unitsTypes.Value;
        /// <summary>The units named "None", for a field without a units selection.</summary>
        public UnitsModel NoneTimeUnits() => Units.Values.First(u => u.Name == "None");
        /// <summary>
        /// Categories keyed by data_field_cat_id. Each category carries the units of all its units
        /// types, and DataHubCategorySources is derived from this collection.
        /// </summary>
        public ImmutableDictionary<int, DataFieldCatModel> DataFieldCategories => _dataFieldCategories.Value;

        /// <summary>
        /// The same category objects as DataFieldCategories, re-keyed by DataHubSourceID.
        /// Categories without a source id are left out.
        /// </summary>
        public ImmutableDictionary<Guid, DataFieldCatModel> DataHubCategorySources => _dataHubCategorySources.Value;

        public ImmutableDictionary<int, RefModel> RefDataSourceChangedReasons => _refDataSourceChangedReasons.Value;
        public ImmutableDictionary<int, LatLonFormatModel> LatitudeFormats => _latitudeFormats.Value;
        public ImmutableDictionary<int, LatLonFormatModel> LongitudeFormats => _longitudeFormats.Value;
        /// <summary>
        /// DatetimeValueFormats comes from the lazy loader. The companion
        /// DatetimeValueFormatToDotNetFormats is filled eagerly in the constructor from the same
        /// table, so both share the same ids.
        /// </summary>
        public ImmutableDictionary<int, RefModel> DatetimeValueFormats => _datetimeValueFormats.Value;

        /// <summary>
        /// Set once by loadNonLazyProperties and private afterwards. It maps a datetime format id
        /// to the .NET format strings split on '|', and the value is null when that row has no
        /// format string.
        /// </summary>
        public ImmutableDictionary<int, string[]> DatetimeValueFormatToDotNetFormats { get; private set; }
        public ImmutableDictionary<int, RefModel> TimeValueFormats => _timeValueFormats.Value;

        /// <summary>
        /// The same scheme as for datetime formats, but built from time_value_format: an id maps to
        /// its split .NET format strings, or to null.
        /// </summary>
        public ImmutableDictionary<int, string[]> TimeValueFormatToDotNetFormats { get; private set; }

        public ImmutableDictionary<int, RefModel> WindDirectionConventions => _windDirectionConventions.Value;
        public ImmutableDictionary<int, RefModel> PressAdjustedToSeaLevels => _pressAdjustedToSeaLevels.Value;
        public ImmutableDictionary<int, RefModel> RadiometerDirections => _radiometerDirections.Value;
        public ImmutableDictionary<int, RefModel> Locations => _locations.Value;
        public ImmutableDictionary<int, RefModel> MeasRefSystems => _measRefSystems.Value;
        public ImmutableDictionary<int, RefModel> TemplateTypes => _templateTypes.Value;
        /// <summary>
        /// Each template's XML is parsed when the collection first loads. One malformed row
        /// therefore fails the whole collection, not just that template.
        /// </summary>
        public ImmutableDictionary<int, ReferenceTemplateModel> ReferenceTemplates => _referenceTemplates.Value;

        public ImmutableDictionary<int, RefModel> AverageTypes => _averageTypes.Value;
        /// <summary>
        /// Sentence labels keyed by id. The flag passed for each label depends on whether its id is
        /// listed under "sentence_label" in RefTableToOtherItemID.
        /// </summary>
        public ImmutableDictionary<int, UERefModel> SentenceLabels => _sentenceLabels.Value;
        public ImmutableDictionary<int, RefModel> SentenceLabelTalkers => _sentenceLabelTalkers.Value;
        public ImmutableDictionary<int, RefModel> SentenceLabelTypes => _sentenceLabelTypes.Value;
        public ImmutableDictionary<int, MocModel> Mocs => _mocs.Value;
        /// <summary>
        /// The constructor fills ApplicationVersionNumber and DatabaseVersionNumber, but both have
        /// public setters, so any caller can replace them later. DeviceConfigXmlVersionNumber can
        /// only be set inside this class.
        /// </summary>
        public string ApplicationVersionNumber { get; set; }
        public string DatabaseVersionNumber { get; set; }
        /// <summary>
        /// Taken from the one config_xml_schema_def row flagged current, when the instance is
        /// constructed. Later changes to the table do not update it.
        /// </summary>
        public string DeviceConfigXmlVersionNumber { get; private set; }

        public ImmutableDictionary<int, RefModel> CalculationFunctionCategories => _calculationFunctionCategories.Value;
        public ImmutableDictionary<int, CalculationFunctionModel> CalculationFunctions => _calculationFunctions.Value;
        public ImmutableDictionary<int, CalculationFunctionParameterModel> CalculationFunctionParameters => _calculationFunctionParameters.Value;
        public ImmutableDictionary<int, MathFunctionModel> MathFunctions => _mathFunctions.Value;
        public ImmutableDictionary<int, MathFunctionParameterModel> MathFunctionParameters => _mathFunctionParameters.Value;
        /// <summary>
        /// Keyed by permission_name with the default string comparer, which is ordinal and
        /// case-sensitive. A lookup must therefore match the stored name exactly.
        /// </summary>
        public ImmutableDictionary<string, RefModel> PermissionByName => _permissionByName.Value;
        public ImmutableDictionary<int, RefModel> PermissionById => _permissionById.Value;
        public ImmutableDictionary<int, RefModel> QualityInputCategories => _qualityInputCategories.Value;
        public ImmutableDictionary<int, RefModel> QualityAlertTypes => _qualityAlertTypes.Value;
        public ImmutableDictionary<int, QualityFunctionModel> QualityFunctions => _qualityFunctions.Value;
        public ImmutableDictionary<int, QualityFunctionParameterModel> QualityFunctionParameters => _qualityFunctionParameters.Value;
        public ImmutableDictionary<int, RefModel> QualitySeverities => _qualitySeverities.Value;
        public ImmutableDictionary<int, CountryModel> Countries => _countries.Value;
        public ImmutableDictionary<int, PortModel> Ports => _ports.Value;
        /// <summary>
        /// Maps vessel_type_code to vessel_type_name. A duplicate code among the rows would make
        /// the load throw.
        /// </summary>
        public ImmutableDictionary<string, string> VesselTypes => _vesselTypes.Value;
        public ImmutableDictionary<int, RefModel> GISTriggerTypes => _gisTriggerTypes.Value;
        public ImmutableDictionary<int, RefModel> GISTriggerDirections => _gisTriggerDirections.Value;
        public ImmutableDictionary<int, RefModel> TriggerActionTypes => _triggerActionTypes.Value;
        public ImmutableDictionary<int, RefModel> NetCDFExportStatuses => _netcdfExportStatuses.Value;
        public ImmutableDictionary<int, RefModel> NetCDFExportTypes => _netcdfExportTypes.Value;
        public ImmutableDictionary<int, RefModel> TimeServerProtocols => _timeServerProtocols.Value;

        /// <summary>
        /// HashSet of all Numeric Precision List values => uses HashSet for fastest hash lookup
        /// </summary>
        public ImmutableHashSet<Byte> NumericPrecisions => _numericPrecisions.Value; 

        /// <summary>
        /// HashSet of Sentence Label characters
        /// </summary>
        public ImmutableHashSet<string> SentenceLabelStartChars => _sentenceLabelStartChars.Value;

        /// <summary>
        /// List of Ship Code Alias instances; several ships have historically had several different
        /// CODEs.
        /// </summary>
        public ImmutableList<ShipCodeAliasModel> ShipCodeAliases => _shipCodeAliases.Value; 

        /// <summary>
        /// Immutable singleton of ConcreteType Metadata
        /// </summary>
        public ImmutableDictionary<ConcreteType, ConfigModelTypeMetadata> ConcreteTypeMetadata => _concreteTypeMetadata.Value; 

        /// <summary>
        /// Templates keyed by id. Each template carries a ConcreteType chosen by its template type
        /// id, and the load fails for any type id that has no entry in that map.
        /// </summary>
        public ImmutableDictionary<int, RefModel> ConfigModelTemplateTypes => _configModelTemplateTypes.Value;
        public ImmutableDictionary<int, ConfigModelTemplateModel> ConfigModelTemplates => _configModelTemplates.Value;
        public ImmutableDictionary<int, RefModel> CruiseActivityTypes => _cruiseActivityTypes.Value;
        public ImmutableDictionary<int, RefModel> DataErrorTypes => _dataErrorTypes.Value;
        public ImmutableDictionary<int, RefModel> DataOperations => _dataOperations.Value;
        public ImmutableDictionary<int, RefModel> DataStates => _dataStates.Value;
        public ImmutableDictionary<int, TimeZoneModel> TimeZones => _timeZones.Value;
        public ImmutableDictionary<int, QualityDefaultRangeModel> QualityDefaultRanges => _qualityDefaultRanges.Value;
        public ImmutableDictionary<int, QualityDefinitionDataFieldModel> QualityDefinitionDataFields => _qualityDefinitionDataFields.Value;
        public ImmutableDictionary<int, RefModel> IgnorePortReasons => _ignorePortReasons.Value;
        public ImmutableDictionary<int, ConfigXmlSchemaDefModel> ConfigXmlSchemaDefinitions => _configXmlSchemaDefs.Value;
        /// <summary>
        /// Scans the schema definitions on every read rather than caching the answer. Single throws
        /// InvalidOperationException when no definition, or more than one, is flagged current.
        /// </summary>
        public ConfigXmlSchemaDefModel CurrentConfigXmlSchemaDef => ConfigXmlSchemaDefinitions.Values.Single(x => x.IsCurrentSchemaVersion);

        #endregion Data model POCO wrapped classes

        #region Static & Cached Dynamic Reference Collections

        /// <summary>
        /// Filled eagerly by the constructor. It maps a reference table name to an array of ids
        /// that the row converters test with Contains. Looking up a table name that is not a key
        /// throws KeyNotFoundException.
        /// </summary>
        public ImmutableDictionary<string, int[]> RefTableToOtherItemID { get; private set; }
        /// <summary>
        /// A fixed list of six entries. Each RefTableName in it is also one of the six keys of
        /// RefTableToOtherItemID.
        /// </summary>
        public ImmutableList<UserEditableRefProperty> UserEditableRefProperties => _userEditableRefProperties.Value;
        /// <summary>
        /// Both maps come from the same mapping list. This one goes from a model property name to
        /// its XML element name; the next goes the other way. Each value also carries the flag
        /// IsAcqBreaking.
        /// </summary>
        public ImmutableDictionary<string, PropertyChangeData> PropertyNameToXmlElementName => _propertyNameToXmlElementName.Value;
        public ImmutableDictionary<string, PropertyChangeData> XmlElementNameToPropertyName => _xmlElementNameToPropertyName.Value;
        #endregion Static & Cached Dynamic Reference Collections

        /// <summary>
        /// Shared mutable state on the process-wide instance. Nothing in this class sets it, so
        /// every reader sees whatever a caller last assigned.
        /// </summary>
        public ShipModel CurrentShip { get; set; }

        /// <summary>
        /// Created once by the constructor, after the database context is closed. Its setter is
        /// private, so all users share this one converter.
        /// </summary>
        public UnitsConversion UnitsConvertor { get; private set; }

        /// <summary>
        /// Reachable only through the Lazy behind Instance. It reads the eager values with one
        /// context, creates the units converter, and last registers the lazy loaders, in that
        /// order.
        /// </summary>
        private ReferenceModel() {

            _logger.Trace("Instantiating ReferenceModel");

            // This context is used only for the eager reads and is disposed before any loader is
            // registered. Every loader later opens its own context.
            using (var context = new callarelEntities()) {

                // Picks the app_configuration row with the newest configuration_timestamp and
                // takes its database_version.
                DatabaseVersionNumber = context.app_configuration.OrderByDescending(c => c.configuration_timestamp).FirstOrDefault().database_version;

                // Must run before any lazy collection is first read, because several converters
                // look up RefTableToOtherItemID. It also throws ApplicationException unless
                // exactly one schema row is current, and that failure aborts construction.
                loadNonLazyProperties(context);

            } // end Database Context

            // Created after the context's using block has closed, so nothing it does shares that
            // context.
            UnitsConvertor = new UnitsConversion();

            // Only assigns the Lazy fields; no query runs here. Until this call returns, every
            // collection property reads a null field.
            loadLazyProperties();
        }

        /// <summary>
        /// Construct a hash of an array of bytes
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static string GetSha1Hash(Byte[] buffer) {
            // A null buffer gives null instead of an exception. An empty array still gets a hash.
            if (buffer == null) {
                return null;
            }
            // SHA-1 gives 20 bytes. BitConverter.ToString writes them as 20 two-digit upper-case
            // hex pairs joined by dashes, 59 characters in all. Removing the dashes and
            // lower-casing leaves a 40-character lower-case hex string.
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider()) {
                string inHash = System.BitConverter.ToString(sha1.ComputeHash(buffer)).Replace("-", "").ToLower();
                return inHash;
            } // end using
        }

        #region Convert Database POCOs to Immutable Wrapper ViewModel Classes for this Model
        /// <summary>
        /// A null moc row gives a null model, so a ship without a moc gets a null entry. moc_name
        /// is passed both as the name and as the display text.
        /// </summary>
        private MocModel getMocModel(moc_ref e) {
            if (e == null) return null;
            var model = new MocModel();
            model.Load(e.moc_id, e.moc_name, e.moc_name, e.moc_abbreviation);
            return model;
        }

        /// <summary>
        /// Shared by the device-type loader and the model loader. Each call builds a new
        /// PhysicalDeviceTypeModel, so a model's device type is a separate object from the one in
        /// PhysicalDeviceTypes.
        /// </summary>
        private PhysicalDeviceTypeModel getPhysicalDeviceTypeModel(physical_device_type e) {
            var model = new PhysicalDeviceTypeModel();

            var concreteType = ConcreteType.StandardPhysicalDeviceModel;
            // An exact, case-sensitive match on the type name, the same text used as the
            // TimeServerModel DbTypeName in the type metadata. A row with any other name,
            // including a differently cased one, loads as a standard physical device.
            if (e.physical_device_type_name == "Time Server") {
                concreteType = ConcreteType.TimeServerModel;
            }
            // The fourth argument is true only when this id is listed under "physical_device_type"
            // in RefTableToOtherItemID.
            model.Load(
                e.physical_device_type_id,
                e.physical_device_type_name,
                e.physical_device_type_desc,
                RefTableToOtherItemID["physical_device_type"].Contains(e.physical_device_type_id),
                e.nvs_code,
                e.physical_device_cat_node_id,
                e.sensor_interface_cat_node_id,
                concreteType);
            return model;
        }

        /// <summary>
        /// Called by the units, units type, parameter and quality loaders. Each call returns a new
        /// RefModel, so equal rows give separate objects; compare them by ID, not by reference.
        /// </summary>
        private RefModel getUnitsTypeModel(units_type e) {
            var model = new RefModel();
            model.Load(e.units_type_id, e.units_type_name, e.units_type_desc);
            return model;
        }

        private RefModel getTemplateTypeModel(template_type e) {
            var model = new RefModel();
            model.Load(e.template_type_id, e.template_type_name, e.template_type_desc);
            return model;
        }

        /// <summary>
        /// Builds the category model used both for CalculationFunctionCategories and inside each
        /// CalculationFunctionModel.
        /// </summary>
        private RefModel getCalcFunctionCatModel(calculation_function_category e) {
            var model = new RefModel();
            model.Load(e.function_category_id, e.function_category_name, e.function_category_desc);
            return model;
        }
        /// <summary>
        /// Reads the row's category navigation property. Its callers Include that category in their
        /// query, so it arrives with the function row.
        /// </summary>
        private CalculationFunctionModel getCalcFunctionModel(calculation_function cfIncludeCat) {
            var model = new CalculationFunctionModel();
            var cat = getCalcFunctionCatModel(cfIncludeCat.calculation_function_category);
            model.Load(cfIncludeCat.function_id,
                cfIncludeCat.display_name,
                cfIncludeCat.description,
                cat,
                cfIncludeCat.function_name);
            return model;
        }
        /// <summary>
        /// Passes math_function_csharp and display_name through to the model along with the usual
        /// id, name and description.
        /// </summary>
        private MathFunctionModel getMathFunctionModel(math_function e) {
            var model = new MathFunctionModel();
            model.Load(e.math_function_id, e.math_function_name, e.description, e.math_function_csharp, e.display_name);
            return model;
        }


        /// <summary>
        /// quality_function_name is passed twice, once as the name and once in the slot after the
        /// description.
        /// </summary>
        private QualityFunctionModel getQualityFunctionModel(quality_function e) {
            var model = new QualityFunctionModel();
            model.Load(e.quality_function_id, e.quality_function_name, e.description, e.quality_function_name);
            return model;
        }
        /// <summary>
        /// country_name is passed both as the name and as the display text, followed by the three
        /// ISO codes.
        /// </summary>
        private CountryModel getCountryModel(country e) {
            var model = new CountryModel();
            model.Load(
                e.country_id, 
                e.country_name, 
                e.country_name, 
                e.iso_alpha2_code, 
                e.iso_alpha3_code, 
                e.iso_numeric_code);
            return model;
        }
        private RefModel getConfigModelTemplateTypeModel(config_model_template_type e) {
            var model = new RefModel();
            model.Load(e.config_model_template_type_id, e.config_model_template_type_name, e.config_model_template_type_desc);
            return model;
        }

        /// <summary>
        /// A null row gives a null model. That matters for config model templates, whose sentence
        /// label can be absent. Otherwise the flag is true when the id is listed under
        /// "sentence_label".
        /// </summary>
        private UERefModel getSentenceLabelModel(sentence_label e) {
            if (e == null) return null;

            var model = new UERefModel();

            model.Load(
                e.sentence_label_id, 
                e.sentence_label_value, 
                e.sentence_label_desc, 
                RefTableToOtherItemID["sentence_label"].Contains(e.sentence_label_id)
                );           
            return model;
        }

        /// <summary>
        /// A null row gives a null model, as config model templates may carry no label type.
        /// </summary>
        private RefModel getSentenceLabelTypeModel(sentence_label_type e) {
            if (e == null) return null;
           
            var model = new RefModel();
            model.Load(
                e.sentence_label_type_id,
                e.label_type,
                e.label_type_desc
            );
            return model;
        }


        /// <summary>
        /// Has no null check, so callers must pass a loaded manufacturer row. The flag is true when
        /// the id is listed under "manufacturer" in RefTableToOtherItemID.
        /// </summary>
        private UERefModel getManufacturerModel(manufacturer e) {

            var model = new UERefModel();
            model.Load(e.manufacturer_id, e.manufacturer_name, e.manufacturer_notes, RefTableToOtherItemID["manufacturer"].Contains(e.manufacturer_id));
            return model;
        }

        
        private RefModel getCruiseActivityTypeModel(cruise_activity_type e) {
            var model = new RefModel();
            model.Load(e.cruise_activity_type_id, e.cruise_activity_type_name, e.cruise_activity_type_desc);
            return model;
        }

        /// <summary>
        /// Data error types, data operations and data states all map their id, name and description
        /// column into a plain RefModel.
        /// </summary>
        private RefModel getDataErrorTypeModel(data_error_type e) {
            var model = new RefModel();
            model.Load(e.data_error_type_id, e.data_error_type_name, e.description);
            return model;
        }
        private RefModel getDataOperationModel(data_operation e) {
            var model = new RefModel();
            model.Load(e.data_operation_id, e.data_operation_name, e.description);
            return model;
        }
        private RefModel getDataStateModel(data_state e) {
            var model = new RefModel();
            model.Load(e.data_state_id, e.data_state_name, e.description);
            return model;
        }        
        /// <summary>
        /// time_zone_info_id serves as both the name and the last argument, and the description
        /// adds a fixed prefix. For example, "UTC" gives the description "MS Time Zone Info ID:
        /// UTC", with two spaces after the colon.
        /// </summary>
        private TimeZoneModel getTimeZoneModel(ms_time_zone e) {
            var model = new TimeZoneModel();
            model.Load(e.ms_time_zone_id, e.time_zone_info_id, "MS Time Zone Info ID:  " + e.time_zone_info_id, e.time_zone_info_id);
            return model;
        }

        /// <summary>
        /// Looks up the category and unit in DataFieldCategories and Units. It therefore forces
        /// those two collections to load, and throws KeyNotFoundException if either id is missing
        /// from them.
        /// </summary>
        private QualityDefaultRangeModel getQualityDefaultRangeModel(quality_default_range e) {
            var model = new QualityDefaultRangeModel();
            
            // For example, category "Air Temperature" and units "degree Celsius" with symbol "C"
            // give the name "Air Temperature - degree Celsius" and the description "Default Range
            // for Cat Air Temperature in degree Celsius (C)".
            model.Load(
                    e.quality_default_range_id,
                    e.data_field_category.data_field_cat_name + " - " + e.unit.units_name,
                    "Default Range for Cat " + e.data_field_category.data_field_cat_name + " in " + e.unit.units_name + " (" + e.unit.units_symbol + ")",
                    this.DataFieldCategories[e.data_field_cat_id],
                    this.Units[e.units_id],
                    e.lower_bound,
                    e.upper_bound
            );

            return model;
        }

        /// <summary>
        /// Takes its function from QualityFunctions and its units from Units by id, so reading this
        /// collection loads both first.
        /// </summary>
        private QualityDefinitionDataFieldModel getQualityDefinitionDataFieldModel(quality_definition_data_field e) {
            var model = new QualityDefinitionDataFieldModel();

            // For example, function "Range", display name "Temp" and position 2 give the name
            // "Range - Temp" and the description "Quality Definition Data Field with Function:
            // Range, Display Name: Temp, Result Field Position: 2".
            model.Load(
                    e.quality_definition_data_field_id,
                    e.quality_function.quality_function_name + " - " + e.display_name,
                    String.Format("Quality Definition Data Field with Function: {0}, Display Name: {1}, Result Field Position: {2}", e.quality_function.quality_function_name, e.display_name, e.result_data_field_position),
                    this.QualityFunctions[e.quality_function_id],
                    this.Units[e.units_id],
                    e.result_data_field_position,
                    e.display_name
            );
            return model;
        }

        private RefModel getIgnorePortReasonModel(ignore_port_reason e) {
            var model = new RefModel();
            model.Load(e.ignore_port_reason_id, e.ignore_reason, e.ignore_reason_desc);
            return model;
        }
        #endregion Convert Database POCOs to Immutable Wrapper ViewModel Classes for this Model

        #region Convert Reference POCO Collections into ImmutableDictionary with Alternative Immutable Key and Wrapper ViewModel Value

        #region Loading Ref Tables into ImmutableLists of ViewModels ("Others" may reference these tables, even when the ViewModel is a wrapper to another Table!)
        /// <summary>
        /// Registers one factory per collection without running any of them. Each factory captures
        /// this instance and runs on first access of its property, so the order of registration
        /// here does not decide the order of loading.
        /// </summary>
        private void loadLazyProperties() {
            // Ship loader. It runs on the first read of Ships and opens its own context, like
            // every loader below.
            _ships = new Lazy<ImmutableDictionary<int, ShipModel>>(() => {
                var tmp = new Dictionary<int, ShipModel>();
                using (var context = new callarelEntities()) {
                    // Including moc_ref fetches each ship's moc with the ship row. A ship whose
                    // moc is null gets a null MocModel from getMocModel.
                    foreach (var e in context.ship.Include(s => s.moc_ref)) {
                        var model = new ShipModel();
                        // ship_name is passed twice, as the name and as the display text, followed
                        // by the code, the moc and the decommissioned date.
                        model.Load(e.ship_id
                            , e.ship_name
                            , e.ship_name
                            , e.ship_code
                            , this.getMocModel(e.moc_ref)
                            , e.decommissioned_date
                        );

                        // Dictionary.Add throws ArgumentException on a repeated key. Two rows with
                        // the same id would fail the whole load, and the Lazy would then keep
                        // rethrowing that exception.
                        tmp.Add(model.ID, model);
                    }
                }

                // ToImmutableDictionary copies the entries into the frozen result. The working
                // dictionary is discarded after this.
                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _physicalDeviceTypes = new Lazy<ImmutableDictionary<int, PhysicalDeviceTypeModel>>(() => {
                var tmp = new Dictionary<int, PhysicalDeviceTypeModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.physical_device_type) {
                        var model = this.getPhysicalDeviceTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // Parities keep their priority value, which the serial-port option lists below also
            // carry.
            _parities = new Lazy<ImmutableDictionary<int, ParityModel>>(() => {
                var tmp = new Dictionary<int, ParityModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.parities) {
                        var model = new ParityModel();
                        model.Load(e.parity_id
                            , e.parity_name
                            , e.parity_desc
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // The baud rate value itself serves as the ID. For example, a row of 9600 gives ID
            // 9600, name "9600" and description "Baud rate of 9600 bits per second."
            _baudRates = new Lazy<ImmutableDictionary<int, BaudRateModel>>(() => {
                var tmp = new Dictionary<int, BaudRateModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.baud_rate_ref) {
                        var model = new BaudRateModel();
                        model.Load(e.baud_rate
                            , e.baud_rate.ToString()
                            , "Baud rate of " + e.baud_rate.ToString() + " bits per second."
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // As with baud rates, the value is the ID. For example, 8 gives name "8" and
            // description "8 data bits per byte."
            _dataBits = new Lazy<ImmutableDictionary<int, DataBitsModel>>(() => {
                var tmp = new Dictionary<int, DataBitsModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.data_bits_ref) {
                        var model = new DataBitsModel();
                        model.Load(e.data_bits
                            , e.data_bits.ToString()
                            , e.data_bits.ToString() + " data bits per byte."
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // Unlike baud rates and data bits, stop bits use their own id column as the key, and
            // the name and description come from the table.
            _stopBits = new Lazy<ImmutableDictionary<int, StopBitsModel>>(() => {
                var tmp = new Dictionary<int, StopBitsModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.stop_bits) {
                        var model = new StopBitsModel();
                        model.Load(e.stop_bits_id
                            , e.stop_bits_name
                            , e.stop_bits_desc
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _flowControls = new Lazy<ImmutableDictionary<int, FlowControlModel>>(() => {
                var tmp = new Dictionary<int, FlowControlModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.flow_control) {
                        var model = new FlowControlModel();
                        model.Load(e.flow_control_id
                            , e.flow_control_name
                            , e.flow_control_desc
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // character_name serves as both the name and the display text. char_ascii_code is
            // passed through as the code.
            _asciiCharacters = new Lazy<ImmutableDictionary<int, AsciiCharacterModel>>(() => {
                var tmp = new Dictionary<int, AsciiCharacterModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.ascii_character) {
                        var model = new AsciiCharacterModel();
                        model.Load(e.ascii_character_id
                            , e.character_name
                            , e.character_name
                            , e.char_ascii_code
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            _networkProtocols = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.network_protocol) {
                        var model = new RefModel();
                        model.Load(e.network_protocol_id, e.network_protocol_name, e.network_protocol_desc);
                        tmp.Add(model.ID, model);
                    }
                }
                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            // operator_text serves as the name and the display text, and operator_symbol is kept
            // separately.
            _mathematicOperators = new Lazy<ImmutableDictionary<int, MathematicOperatorModel>>(() => {
                var tmp = new Dictionary<int, MathematicOperatorModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.mathematic_operator) {
                        var model = new MathematicOperatorModel();
                        model.Load(e.mathematic_operator_id
                            , e.operator_text
                            , e.operator_text
                            , e.operator_symbol
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            // Manufacturers keyed by manufacturer_id. The removable flag is set by
            // getManufacturerModel.
            _manufacturers = new Lazy<ImmutableDictionary<int, UERefModel>>(() => {
                var tmp = new Dictionary<int, UERefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.manufacturers) {
                        var model = this.getManufacturerModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            // 7.0 Patch - was Model - now is DeviceModel
            _modelNos = new Lazy<ImmutableDictionary<int, DeviceModelModel>>(() => {

                // Loads each model with its device type and manufacturer in one query through the
                // two Includes.
                var tmp = new Dictionary<int, DeviceModelModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.models.Include(m => m.physical_device_type).Include(m => m.manufacturer)) {
                        
                        // Unlike Units and Category, Model can be multi-homed!
                        var isRemovable = RefTableToOtherItemID["model"].Contains(e.model_id);

                        var deviceType = getPhysicalDeviceTypeModel(e.physical_device_type);

                        // Doing it this way avoids the DEVICE from becoming the
                        // item that actually has a CHANGED EVENT TRIGGERED ON ITS PROPERTIES
                        var newDisplayName = e.model_name + (isRemovable ? "" : " (Device Type:  " + deviceType.Name + ")");

                        var model = new DeviceModelModel();

                        // Builds a new manufacturer object for each model. It is separate from the
                        // entry in Manufacturers, so compare manufacturers by ID.
                        var manufacturer = this.getManufacturerModel(e.manufacturer);

                        model.Load(
                                e.model_id,
                                e.model_name,
                                newDisplayName,   // Must get advanced info from the Manufacturer - cannot rely on Database (may be multihomed)
                                isRemovable,  // Unless we are working with the 'Unknown Model', Model is multi-homed!
                                manufacturer,
                                deviceType,
                                e.nvs_code,
                                e.r2r_id
                        );

                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });



            // Loads each unit together with its units type and that type's data field categories
            // through one Include path.
            _units = new Lazy<ImmutableDictionary<int, UnitsModel>>(() => {
                var tmp = new Dictionary<int, UnitsModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.units.Include(u => u.units_type.data_field_category)) {

                        // Built per unit, so two units of the same type hold equal but separate
                        // lists of category RefModels.
                        var cats = new List<RefModel>();
                        foreach (var ut in e.units_type.data_field_category) {
                            var cat = new RefModel();
                            cat.Load(ut.data_field_cat_id, ut.data_field_cat_name, ut.data_field_cat_desc);
                            cats.Add(cat);
                        }


                        var model = new UnitsModel();
                        var unitsType = getUnitsTypeModel(e.units_type);
                        // The removable flag is true when the id is listed under "units" in
                        // RefTableToOtherItemID.
                        model.Load(e.units_id
                            , e.units_name
                            , e.units_desc
                            , RefTableToOtherItemID["units"].Contains(e.units_id)
                            , e.units_symbol
                            , e.units_aliases
                            , unitsType
                            , cats
                        );

                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _unitsTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.units_type) {
                        var model = this.getUnitsTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            // Include with Select is the EF6 way to load a collection nested inside a collection.
            // Here it fetches every units type of the category together with each type's units.
            _dataFieldCategories = new Lazy<ImmutableDictionary<int, DataFieldCatModel>>(() => {
                var tmp = new Dictionary<int, DataFieldCatModel>();
                using (var context = new callarelEntities()) {
                    foreach (data_field_category e in context.data_field_category.Include(c => c.units_type.Select(ut => ut.units))) {
                        var units = new List<RefModel>();
                        // Flattens the units of all of the category's units types. For example,
                        // types with 3 and 2 units give a list of 5.
                        foreach (var u in e.units_type.SelectMany(ut => ut.units)) {
                            var unit = new RefModel();
                            unit.Load(u.units_id, u.units_name, u.units_desc);
                            units.Add(unit);
                        }

                        var model = new DataFieldCatModel();
                        // The data hub source id and units id are passed as they are.
                        // DataHubCategorySources later keeps only categories whose source id has a
                        // value.
                        model.Load(e.data_field_cat_id
                            , e.data_field_cat_name
                            , e.data_field_cat_desc
                            , RefTableToOtherItemID["data_field_category"].Contains(e.data_field_cat_id)
                            , units
                            , e.data_hub_source_id
                            , e.data_hub_source_units_id
                            , e.samos_designator
                        );

                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _dataHubCategorySources = new Lazy<ImmutableDictionary<Guid, DataFieldCatModel>>(() => {

                // ToDictionary throws ArgumentException if two categories share a DataHubSourceID.
                // For example, categories 4 and 7 with the same Guid would fail this load.
                var ret = DataFieldCategories.Values
                    .Where(c => c.DataHubSourceID.HasValue)
                    .ToDictionary(k => k.DataHubSourceID.Value, v => v)
                    .ToImmutableDictionary();

                return ret;
            });

            _refDataSourceChangedReasons = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.ref_data_source_setting_reason) {
                        var model = new RefModel();
                        // setting_reason_name serves as both the name and the description.
                        model.Load(e.ref_data_source_setting_reason_id, e.setting_reason_name, e.setting_reason_name);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });



            _latitudeFormats = new Lazy<ImmutableDictionary<int, LatLonFormatModel>>(() => {
                var tmp = new Dictionary<int, LatLonFormatModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.latitude_format) {
                        var model = new LatLonFormatModel();
                        model.Load(e.latitude_format_id
                            , e.latitude_format_name
                            , e.latitude_format_desc
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });



            _longitudeFormats = new Lazy<ImmutableDictionary<int, LatLonFormatModel>>(() => {
                var tmp = new Dictionary<int, LatLonFormatModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.longitude_format) {
                        var model = new LatLonFormatModel();
                        model.Load(e.longitude_format_id
                            , e.longitude_format_name
                            , e.longitude_format_desc
                            , e.priority
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // The loader reads the same table that loadNonLazyProperties already read for .NET
            // format strings. Only the id, name and description go into these models.
            _datetimeValueFormats = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.datetime_value_format) {
                        var model = new RefModel();
                        model.Load(e.datetime_value_format_id
                            , e.datetime_value_format_name
                            , e.datetime_value_format_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _timeValueFormats = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.time_value_format) {
                        var model = new RefModel();
                        model.Load(e.time_value_format_id
                            , e.time_value_format_name
                            , e.time_value_format_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _windDirectionConventions = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.wind_dir_convention) {
                        var model = new RefModel();
                        model.Load(e.wind_dir_convention_id
                            , e.wind_dir_convention_name
                            , e.wind_dir_convention_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _pressAdjustedToSeaLevels = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.press_adjusted_to_sea_level) {
                        var model = new RefModel();
                        model.Load(e.press_adjusted_to_sea_level_id
                            , e.press_adjusted_to_sea_level_name
                            , e.press_adjusted_to_sea_level_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _radiometerDirections = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.radiometer_direction) {
                        var model = new RefModel();
                        model.Load(e.radiometer_direction_id
                            , e.radiometer_direction_name
                            , e.radiometer_direction_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _locations = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    // Locations carry no description; null is passed in its place.
                    foreach (var e in context.locations) {
                        var model = new RefModel();
                        model.Load(e.location_id
                            , e.location_name
                            , null
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _measRefSystems = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.meas_ref_system) {
                        var model = new RefModel();
                        model.Load(e.meas_ref_system_id
                            , e.system_name
                            , e.system_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _templateTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.template_type) {
                        var model = getTemplateTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // Each reference template loads with its template type. The XML text is parsed into an
            // XDocument, and malformed XML throws XmlException, failing the whole load.
            _referenceTemplates = new Lazy<ImmutableDictionary<int, ReferenceTemplateModel>>(() => {
                var tmp = new Dictionary<int, ReferenceTemplateModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.reference_template.Include(t => t.template_type)) {
                        var model = new ReferenceTemplateModel();

                        var templateType = getTemplateTypeModel(e.template_type);
                        model.Load(e.reference_template_id
                            , e.template_name
                            , e.description
                            , templateType
                            , XDocument.Parse(e.template_xml)
                            , e.is_auto_install_all_ships
                            , e.is_auto_install_dalmelia_ships
                            , e.keywords
                        );
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _averageTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.average_type) {
                        var model = new RefModel();
                        model.Load(e.average_type_id
                            , e.average_type_name
                            , e.average_type_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // Rows from the table are never null, so getSentenceLabelModel always returns a model
            // here.
            _sentenceLabels = new Lazy<ImmutableDictionary<int, UERefModel>>(() => {
                var tmp = new Dictionary<int, UERefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.sentence_label) {
                        var model = this.getSentenceLabelModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _sentenceLabelTalkers = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.sentence_label_talker) {
                        var model = new RefModel();
                        model.Load(e.sentence_label_talker_id
                            , e.label_talker_code
                            , e.label_talker_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _sentenceLabelTypes = new Lazy<ImmutableDictionary<int, RefModel>>(()=> {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.sentence_label_type) {
                        var model = this.getSentenceLabelTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _mocs = new Lazy<ImmutableDictionary<int, MocModel>>(() => {
                var tmp = new Dictionary<int, MocModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.moc_ref) {
                        var model = this.getMocModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            _calculationFunctionCategories = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.calculation_function_category) {
                        var model = this.getCalcFunctionCatModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _calculationFunctions = new Lazy<ImmutableDictionary<int, CalculationFunctionModel>>(() => {
                var tmp = new Dictionary<int, CalculationFunctionModel>();
                using (var context = new callarelEntities()) {
                    // The Include lets getCalcFunctionModel read each function's category without
                    // a separate load.
                    foreach (var e in context.calculation_function.Include(f => f.calculation_function_category)) {
                        
                        var model = this.getCalcFunctionModel(e);
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _calculationFunctionParameters = new Lazy<ImmutableDictionary<int, CalculationFunctionParameterModel>>(() => {
                var tmp = new Dictionary<int, CalculationFunctionParameterModel>();
                using (var context = new callarelEntities()) {
                    // The nested Include loads each parameter's function together with that
                    // function's category, which getCalcFunctionModel needs. The units type comes
                    // in the same query.
                    foreach (var e in context.calculation_function_parameter.Include(p => p.calculation_function.calculation_function_category).Include(p => p.units_type)) {
                        var model = new CalculationFunctionParameterModel();

                        // Each parameter gets its own copy of its function model, separate from
                        // the one in CalculationFunctions.
                        var function = this.getCalcFunctionModel(e.calculation_function);
                        var unitsType = getUnitsTypeModel(e.units_type);

                        model.Load(e.function_parameter_id
                            , e.parameter_name
                            , e.description
                            , function
                            , e.parameter_position
                            , unitsType
                            , e.is_series
                            , e.is_datafield
                            , e.display_name
                            , e.data_field_cat_id
                        );

                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _mathFunctions = new Lazy<ImmutableDictionary<int, MathFunctionModel>>(() => {
                var tmp = new Dictionary<int, MathFunctionModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.math_function) {
                        var model = getMathFunctionModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _mathFunctionParameters = new Lazy<ImmutableDictionary<int, MathFunctionParameterModel>>(() => {
                var tmp = new Dictionary<int, MathFunctionParameterModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.math_function_parameter.Include(p => p.math_function).Include(p => p.units_type)) {
                        var model = new MathFunctionParameterModel();

                        // As with calculation parameters, each math parameter holds its own
                        // function copy, built from the included row.
                        var function = this.getMathFunctionModel(e.math_function);
                        var unitsType = getUnitsTypeModel(e.units_type);

                        model.Load(e.math_function_parameter_id
                            , e.parameter_name
                            , e.description
                            , function
                            , e.parameter_position
                            , unitsType
                        );

                        tmp.Add(model.ID, model);
                    }
                }
                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            // Permissions keyed by permission_name. A repeated name makes Add throw and fails this
            // load.
            _permissionByName = new Lazy<ImmutableDictionary<string, RefModel>>(() => {
                var tmp = new Dictionary<string, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.permissions) {
                        var model = new RefModel();
                        model.Load(
                            e.permission_id,
                            e.permission_name,
                            null
                        );
                        tmp.Add(model.Name, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            // The same rows keyed by permission_id. Both permission loaders pass null as the
            // description.
            _permissionById = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.permissions) {
                        var model = new RefModel();
                        model.Load(
                            e.permission_id,
                            e.permission_name,
                            null
                        );
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _qualityInputCategories = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_input_category) {
                        var model = new RefModel();
                        model.Load(e.quality_input_category_id
                            , e.quality_input_category_name
                            , e.description
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _qualityAlertTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_alert_type) {
                        var model = new RefModel();
                        model.Load(e.quality_alert_type_id
                            , e.quality_alert_type_name
                            , e.description
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _qualityFunctions = new Lazy<ImmutableDictionary<int, QualityFunctionModel>>(() => {
                var tmp = new Dictionary<int, QualityFunctionModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_function) {
                        var model = this.getQualityFunctionModel(e);
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _qualityFunctionParameters = new Lazy<ImmutableDictionary<int, QualityFunctionParameterModel>>(() => {
                var tmp = new Dictionary<int, QualityFunctionParameterModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_function_parameter.Include(p => p.quality_function)) {
                        var model = new QualityFunctionParameterModel();

                        // Built from the included quality_function row, so each parameter holds
                        // its own QualityFunctionModel. The category id and units id are passed as
                        // raw ints.
                        var function = this.getQualityFunctionModel(e.quality_function);

                        model.Load(e.quality_function_parameter_id
                            , e.quality_parameter_name
                            , e.description
                            , function
                            , e.quality_parameter_position
                            , e.display_name
                            , e.quality_input_category_id
                            , e.match_field_units
                            , e.units_id
                            , e.is_severity_dependent
                        );
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });


            _qualitySeverities = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_severity) {
                        var model = new RefModel();
                        model.Load(e.quality_severity_id
                            , e.quality_severity_name
                            , e.description
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _countries = new Lazy<ImmutableDictionary<int, CountryModel>>(() => {
                var tmp = new Dictionary<int, CountryModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.country) {
                        var model = this.getCountryModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            _ports = new Lazy<ImmutableDictionary<int, PortModel>>(() => {
                var tmp = new Dictionary<int, PortModel>();
                using (var context = new callarelEntities()) {
                    // Three Includes fetch each port's geographic point, time zone and country in
                    // one query. The port keeps the time zone id text and the latitude and
                    // longitude values.
                    foreach (var e in context.port.Include(p => p.reference_geographic_point).Include(p => p.ms_time_zone).Include(p => p.country)) {
                        var model = new PortModel();
                        var country = this.getCountryModel(e.country);
                        // The display text is the port name, a colon, two spaces and the address.
                        // For example, "Dock A" at "1 Main St" gives "Dock A:  1 Main St".
                        model.Load(e.port_id
                            , e.port_name
                            , e.port_name + ":  " + e.address
                            , e.address
                            , e.state_code
                            , e.us_city
                            , country
                            , e.ms_time_zone.time_zone_info_id
                            , e.reference_geographic_point.latitude
                            , e.reference_geographic_point.longitude
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _vesselTypes = new Lazy<ImmutableDictionary<string, string>>(() => {
                var tmp = new Dictionary<string, string>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.vessel_type) {
                        // Keyed by vessel_type_code. Two rows with the same code make Add throw.
                        tmp.Add(e.vessel_type_code, e.vessel_type_name);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _gisTriggerTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.gis_trigger_type) {
                        var model = new RefModel();
                        model.Load(e.gis_trigger_type_id
                            , e.gis_trigger_type_name
                            , e.gis_trigger_type_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _gisTriggerDirections = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.gis_trigger_direction) {
                        var model = new RefModel();
                        model.Load(e.gis_trigger_direction_id
                            , e.trigger_direction_name
                            , e.trigger_direction_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _triggerActionTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.trigger_action_type) {
                        var model = new RefModel();
                        model.Load(e.trigger_action_type_id
                            , e.trigger_action_type_name
                            , e.trigger_action_type_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _netcdfExportStatuses = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.netcdf_export_status) {
                        var model = new RefModel();
                        model.Load(e.netcdf_export_status_id
                            , e.status
                            , e.description
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _netcdfExportTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.netcdf_export_type) {
                        var model = new RefModel();
                        model.Load(e.netcdf_export_type_id
                            , e.type
                            , e.description
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _timeServerProtocols = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.time_server_protocol) {
                        var model = new RefModel();
                        model.Load(e.time_server_protocol_id
                            , e.time_server_protocol_name
                            , e.time_server_protocol_desc
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });


            // The HashSet constructor enumerates the query at once, inside the using block.
            // Because IQueryable is deferred, building the set after the context is disposed would
            // not work. Duplicate precisions collapse.
            _numericPrecisions = new Lazy<ImmutableHashSet<byte>>(() => {
                using (var context = new callarelEntities()) {
                    var tmp = new HashSet<byte>(
                        context.precision_ref.Select(e => e.numeric_precision)
                        );
                    return tmp.ToImmutableHashSet();
                }
            });

            // The same pattern as the precision set: the query runs while the context is still
            // open, and repeated start characters appear once.
            _sentenceLabelStartChars = new Lazy<ImmutableHashSet<string>>(() => {
                using (var context = new callarelEntities()) {
                    var tmp = new HashSet<string>(
                        context.sentence_label_start_char_ref.Select(e => e.sentence_label_start_char)
                        );
                    return tmp.ToImmutableHashSet();
                }
            });

            _shipCodeAliases = new Lazy<ImmutableList<ShipCodeAliasModel>>(() => {
                var tmp = new List<ShipCodeAliasModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.ship_code_alias) {
                        // Each alias row becomes one model built from its code and ship id, in the
                        // order the query returns them.
                        var model = new ShipCodeAliasModel(e.ship_code, e.ship_id);
                        tmp.Add(model);
                    }
                }
                return tmp.ToImmutableList();
            });

            _concreteTypeMetadata = new Lazy<ImmutableDictionary<ConcreteType, ConfigModelTypeMetadata>>(() => {
                // One context serves all the Help lookups below. Each FirstOrDefault runs its own
                // query, matching the type name exactly against sensor_interface_type,
                // data_field_type or message_type.
                using (var context = new callarelEntities()) {

                    var tmp = new Dictionary<ConcreteType, ConfigModelTypeMetadata>();
                    tmp.Add(
                        ConcreteType.ComInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.ComInterfaceModel,
                            DbTypeName = "COM",
                            FriendlyTypeName = "COM Interface",
                            RootType = RootModelType.SensorInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "COM").sensor_interface_type_desc
                        }
                    );

                    // "Delimited", "Derived" and "Fixed" each appear as DbTypeName more than once.
                    // They are told apart by RootType and by which table their Help text comes
                    // from.
                    tmp.Add(
                        ConcreteType.DelimitedDataFieldDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DelimitedDataFieldDefModel,
                            DbTypeName = "Delimited",
                            FriendlyTypeName = "Delimited Data Field Definition",
                            RootType = RootModelType.DataFieldDefinition,
                            Help = context.data_field_type.FirstOrDefault(t => t.data_field_type_name == "Delimited").data_field_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.DelimitedMessageDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DelimitedMessageDefModel,
                            DbTypeName = "Delimited",
                            FriendlyTypeName = "Delimited Message Definition",
                            RootType = RootModelType.MessageDefinition,
                            Help = context.message_type.FirstOrDefault(t => t.message_type_name == "Delimited").message_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.DerivedDataFieldDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DerivedDataFieldDefModel,
                            DbTypeName = "Derived",
                            FriendlyTypeName = "Derived Data Field Definition",
                            RootType = RootModelType.DataFieldDefinition,
                            Help = context.data_field_type.FirstOrDefault(t => t.data_field_type_name == "Derived").data_field_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.DerivedInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DerivedInterfaceModel,
                            DbTypeName = "Derived",
                            FriendlyTypeName = "Calculated Interface",
                            RootType = RootModelType.CalculatedInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "Derived").sensor_interface_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.DerivedMessageDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DerivedMessageDefModel,
                            DbTypeName = "Derived",
                            FriendlyTypeName = "Derived Message Definition",
                            RootType = RootModelType.MessageDefinition,
                            Help = context.message_type.FirstOrDefault(t => t.message_type_name == "Derived").message_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.FixedDataFieldDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.FixedDataFieldDefModel,
                            DbTypeName = "Fixed",
                            FriendlyTypeName = "Fixed Data Field Definition",
                            RootType = RootModelType.DataFieldDefinition,
                            Help = context.data_field_type.FirstOrDefault(t => t.data_field_type_name == "Fixed").data_field_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.FixedMessageDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.FixedMessageDefModel,
                            DbTypeName = "Fixed",
                            FriendlyTypeName = "Fixed Message Definition",
                            RootType = RootModelType.MessageDefinition,
                            Help = context.message_type.FirstOrDefault(t => t.message_type_name == "Fixed").message_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.ManualInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.ManualInterfaceModel,
                            DbTypeName = "Manual",
                            FriendlyTypeName = "Manual Interface",
                            RootType = RootModelType.SensorInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "Manual").sensor_interface_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.NetworkInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.NetworkInterfaceModel,
                            DbTypeName = "Network",
                            FriendlyTypeName = "Network Interface",
                            RootType = RootModelType.SensorInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "Network").sensor_interface_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.NmeaMessageDefModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.NmeaMessageDefModel,
                            DbTypeName = "NMEA 0183",
                            FriendlyTypeName = "NMEA Message Definition",
                            RootType = RootModelType.MessageDefinition,
                            Help = context.message_type.FirstOrDefault(t => t.message_type_name == "NMEA 0183").message_type_desc
                        }
                    );

                    tmp.Add(
                        ConcreteType.PolledComInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.PolledComInterfaceModel,
                            DbTypeName = "Polled COM",
                            FriendlyTypeName = "Polled COM Interface",
                            RootType = RootModelType.SensorInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "Polled COM").sensor_interface_type_desc
                        }
                    );

                    // Device images and standard physical devices get no DbTypeName and no Help.
                    // Time servers get a DbTypeName but no Help.
                    tmp.Add(
                        ConcreteType.DeviceImageModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.DeviceImageModel,
                            FriendlyTypeName = "Device Image",
                            RootType = RootModelType.DeviceImage,
                        }
                    );

                    tmp.Add(
                        ConcreteType.StandardPhysicalDeviceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.StandardPhysicalDeviceModel,
                            FriendlyTypeName = "Physical Device",
                            RootType = RootModelType.PhysicalDevice,
                        }
                    );

                    // Its DbTypeName equals the type name that getPhysicalDeviceTypeModel tests to
                    // choose TimeServerModel.
                    tmp.Add(
                        ConcreteType.TimeServerModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.TimeServerModel,
                            DbTypeName = "Time Server",
                            FriendlyTypeName = "Time Server",
                            RootType = RootModelType.PhysicalDevice,
                        }
                    );

                    tmp.Add(
                        ConcreteType.SamosDerivedInterfaceModel,
                        new ConfigModelTypeMetadata() {
                            ConfigModelType = ConcreteType.SamosDerivedInterfaceModel,
                            DbTypeName = "SAMOS Derived",
                            FriendlyTypeName = "SAMOS Calculated Interface",
                            RootType = RootModelType.SamosCalculatedInterface,
                            Help = context.sensor_interface_type.FirstOrDefault(t => t.sensor_interface_type_name == "SAMOS Derived").sensor_interface_type_desc
                        }
                    );

                    var ret = tmp.ToImmutableDictionary();
                    return ret;
                }
            });


            _configModelTemplateTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.config_model_template_type) {
                        var model = this.getConfigModelTemplateTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _configModelTemplates = new Lazy<ImmutableDictionary<int, ConfigModelTemplateModel>>(() => {

                // Maps a config_model_template_type_id to a ConcreteType, with only id 1 listed. A
                // template row with any other type id makes the lookup below throw
                // KeyNotFoundException, failing the whole load.
                var configModelTypes = new Dictionary<int, ConcreteType>() {
                    {
                        1,
                        ConcreteType.NmeaMessageDefModel
                    },
                };

                var tmp = new Dictionary<int, ConfigModelTemplateModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.config_model_template
                        .Include(e => e.config_model_template_type)
                        .Include(e => e.sentence_label_type)
                        .Include(e => e.sentence_label)) {

                        var model = new ConfigModelTemplateModel();

                        var templateType = this.getConfigModelTemplateTypeModel(e.config_model_template_type);
                        // The label and label type may be absent. Their helpers return null for a
                        // null row, so the model then gets null for that slot.
                        var label = this.getSentenceLabelModel(e.sentence_label);
                        var labelType = this.getSentenceLabelTypeModel(e.sentence_label_type);

                        // This template XML is parsed with XElement.Parse, not XDocument.Parse, so
                        // the model holds a root element. Malformed XML throws and fails the load.
                        model.Load(e.config_model_template_id
                            , e.template_name
                            , e.template_desc
                            , templateType
                            , XElement.Parse(e.template_xml)
                            , configModelTypes[e.config_model_template_type_id]
                            , labelType
                            , label);

                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            // Reads PropertyNameToXmlElementName, which forces the mapping list to load. Its
            // indexer throws KeyNotFoundException if any PropertyName listed here is missing from
            // that list.
            _userEditableRefProperties = new Lazy<ImmutableList<UserEditableRefProperty>>(() => new List<UserEditableRefProperty>() {
                new UserEditableRefProperty() {
                    ParentModelTypeName = "DataFieldDefinitionModel",
                    PropertyName = "Category",
                    FriendlyName = "Category",
                    XmlElementName = PropertyNameToXmlElementName["Category"].Name,
                    RefTableName = "data_field_category"
                },
                new UserEditableRefProperty() {
                    ParentModelTypeName = "DataFieldDefinitionModel",
                    PropertyName = "Units",
                    FriendlyName = "Units",
                    XmlElementName = PropertyNameToXmlElementName["Units"].Name,
                    RefTableName = "units"
                },
                new UserEditableRefProperty() {
                    ParentModelTypeName = "NmeaMessageDefModel",
                    PropertyName = "SentenceLabel",
                    FriendlyName = "Sentence Label",
                    XmlElementName = PropertyNameToXmlElementName["SentenceLabel"].Name,
                    RefTableName = "sentence_label"
                },
                new UserEditableRefProperty() {
                    ParentModelTypeName = "PhysicalDeviceModel",
                    PropertyName = "Type",
                    FriendlyName = "Device Type",
                    XmlElementName = PropertyNameToXmlElementName["Type"].Name,
                    RefTableName = "physical_device_type"
                },
                new UserEditableRefProperty() {
                    ParentModelTypeName = "PhysicalDeviceModel",
                    PropertyName = "Manufacturer",
                    FriendlyName = "Manufacturer",
                    XmlElementName = PropertyNameToXmlElementName["Manufacturer"].Name,
                    RefTableName = "manufacturer"
                },
                new UserEditableRefProperty() {
                    ParentModelTypeName = "PhysicalDeviceModel",
                    PropertyName = "ModelNo",
                    FriendlyName = "Model No",
                    XmlElementName = PropertyNameToXmlElementName["ModelNo"].Name,
                    RefTableName = "model"
                }
            }.ToImmutableList());



            _cruiseActivityTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.cruise_activity_type) {
                        var model = this.getCruiseActivityTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });



            _dataErrorTypes = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.data_error_type) {
                        var model = this.getDataErrorTypeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });



            _dataOperations = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.data_operation) {
                        var model = this.getDataOperationModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });




            _dataStates = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.data_state) {
                        var model = this.getDataStateModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _timeZones = new Lazy<ImmutableDictionary<int, TimeZoneModel>>(() => {
                var tmp = new Dictionary<int, TimeZoneModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.ms_time_zone) {
                        var model = this.getTimeZoneModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });



            // Loads each range with its category, unit and units type included.
            _qualityDefaultRanges = new Lazy<ImmutableDictionary<int, QualityDefaultRangeModel>>(() => {
                var tmp = new Dictionary<int, QualityDefaultRangeModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_default_range.Include(m => m.data_field_category).Include(m => m.unit).Include(m => m.unit.units_type)) {
                        var modelCat = new DataFieldCatModel();
                        modelCat.Load(
                            e.data_field_category.data_field_cat_id,
                            e.data_field_category.data_field_cat_name,
                            e.data_field_category.data_field_cat_desc
                            );
                        var uType = getUnitsTypeModel(e.unit.units_type);
                        var modelUnit = new UnitsModel();
                        modelUnit.Load(
                            e.units_id,
                            e.unit.units_name,
                            e.unit.units_desc,
                            RefTableToOtherItemID["units"].Contains(e.units_id),
                            e.unit.units_symbol,
                            e.unit.units_aliases,
                            uType,
                            null
                            );
                        // The stored model is built by getQualityDefaultRangeModel from the
                        // DataFieldCategories and Units dictionaries. Reading QualityDefaultRanges
                        // therefore loads those two collections first.
                        var model = this.getQualityDefaultRangeModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _qualityDefinitionDataFields = new Lazy<ImmutableDictionary<int, QualityDefinitionDataFieldModel>>(() => {
                var tmp = new Dictionary<int, QualityDefinitionDataFieldModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.quality_definition_data_field.Include(m => m.quality_function).Include(m => m.units).Include(m => m.units.units_type)) {
                        var modelQF = this.getQualityFunctionModel(e.quality_function);
                        var uType = getUnitsTypeModel(e.units.units_type);
                        var modelUnit = new UnitsModel();
                        modelUnit.Load(
                            e.units_id,
                            e.units.units_name,
                            e.units.units_desc,
                            RefTableToOtherItemID["units"].Contains(e.units_id),
                            e.units.units_symbol,
                            e.units.units_aliases,
                            uType,
                            null
                            );
                        // The stored model comes from getQualityDefinitionDataFieldModel, which
                        // takes its function and units from QualityFunctions and Units.
                        var model = this.getQualityDefinitionDataFieldModel(e);
                        tmp.Add(model.ID, model);
                    }
                }

                var ret = tmp.ToImmutableDictionary();
                return ret;
            });

            _ignorePortReasons = new Lazy<ImmutableDictionary<int, RefModel>>(() => {
                var tmp = new Dictionary<int, RefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.ignore_port_reason) {
                        var model = this.getIgnorePortReasonModel(e);
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            _configXmlSchemaDefs = new Lazy<ImmutableDictionary<int, ConfigXmlSchemaDefModel>>(() => {
                var tmp = new Dictionary<int, ConfigXmlSchemaDefModel>();
                using (var context = new callarelEntities()) {
                    foreach (var e in context.config_xml_schema_def) {
                        var model = new ConfigXmlSchemaDefModel();

                        // xml_schema_version is passed twice and the schema text is parsed into an
                        // XDocument. is_current_schema_version feeds CurrentConfigXmlSchemaDef.
                        model.Load(e.config_xml_schema_def_id,
                            e.xml_schema_version,
                            e.xml_schema_description,
                            e.xml_schema_version,
                            XDocument.Parse(e.xml_schema_definition),
                            e.is_current_schema_version
                        );
                        tmp.Add(model.ID, model);
                    }
                }
                return tmp.ToImmutableDictionary();
            });

            // Each entry pairs a model property name with an XML element name and a third flag,
            // stored as ChangeIsAcqBreaking. For example, BaudRate maps to "baud_rate" with the
            // flag true, while Name maps to "name" with false.
            _mappingSource = new Lazy<List<PropertyToElementMapping>>(() => new List<PropertyToElementMapping>() {
                new PropertyToElementMapping("Name"                             ,  "name"                           ,false),
                new PropertyToElementMapping("Description"                      ,  "description"                    ,false),
                new PropertyToElementMapping("Comment"                          ,  "comment"                        ,false), 
                new PropertyToElementMapping("Keywords"                         ,  "keywords"                       ,false), 
                new PropertyToElementMapping("DisplayName"                      ,  "display_name"                   ,false), 
                new PropertyToElementMapping("IsEnabled"                        ,  "is_enabled"                     ,true), 
                new PropertyToElementMapping("DisplayOrder"                     ,  "display_order"                  ,false), 
                new PropertyToElementMapping("InstallationHistory"              ,  "device_installation"            ,false), 
                new PropertyToElementMapping("MessageDefinitions"               ,  "message_definition"             ,false), 
                new PropertyToElementMapping("ComPort"                          ,  "com_port"                       ,true), 
                new PropertyToElementMapping("Parity"                           ,  "parity"                         ,true), 
                new PropertyToElementMapping("StopBits"                         ,  "stop_bits"                      ,true), 
                new PropertyToElementMapping("BaudRate"                         ,  "baud_rate"                      ,true), 
                new PropertyToElementMapping("DataBits"                         ,  "data_bits"                      ,true), 
                new PropertyToElementMapping("FlowControl"                      ,  "flow_control"                   ,true), 
                new PropertyToElementMapping("PollingRate"                      ,  "polling_rate"                   ,true), 
                new PropertyToElementMapping("SensorInterfaceType"              ,  "sensor_interface_type"          ,false), 
                new PropertyToElementMapping("PortNo"                           ,  "port_no"                        ,true), 
                new PropertyToElementMapping("NetworkProtocol"                  ,  "network_protocol"               ,true), 
                new PropertyToElementMapping("IpAddress"                        ,  "ip_address"                     ,true), 
                new PropertyToElementMapping("DataFieldDefinitions"             ,  "data_field_definition"          ,true), 
                new PropertyToElementMapping("Delimiters"                       ,  "field_delimiters"               ,true), 
                new PropertyToElementMapping("LogFolderPath"                    ,  "log_folder_path"                ,true), 
                new PropertyToElementMapping("IsLogged"                         ,  "is_logged"                      ,true), 
                new PropertyToElementMapping("TerminationCharacter"             ,  "termination_character"          ,true), 
                new PropertyToElementMapping("IsRelayViaUdpBroadcast"           ,  "is_relay_via_udp_broadcast"     ,true), 
                new PropertyToElementMapping("UdpBroadcastPortNo"               ,  "udp_broadcast_port_no"          ,true), 
                new PropertyToElementMapping("PolledCommandPrompt"              ,  "polled_command_prompt"          ,true), 
                new PropertyToElementMapping("PolledQueueOrder"                 ,  "polled_queue_order"             ,true), 
                new PropertyToElementMapping("CalculationExpression"            ,  "calculation_expression"         ,true), 
                new PropertyToElementMapping("CalculationParameters"            ,  "calculation_parameters"         ,true), 
                new PropertyToElementMapping("CalcResultDataFieldDefs"          ,  "calc_result_data_field_defs"    ,true), 
                new PropertyToElementMapping("CalculationFunction"              ,  "calculation_function"           ,false), 
                new PropertyToElementMapping("CalcFunctionArguments"            ,  "calculation_function_arguments" ,true), 
                new PropertyToElementMapping("RecordSize"                       ,  "record_size"                    ,true), 
                new PropertyToElementMapping("SentenceLabel"                    ,  "sentence_label"                 ,true), 
                new PropertyToElementMapping("IsExtendedLabel"                  ,  "is_extended_label"              ,true), 
                new PropertyToElementMapping("LabelExtenders"                   ,  "label_extender"                 ,true), 
                new PropertyToElementMapping("Category"                         ,  "data_field_category"            ,false), 
                new PropertyToElementMapping("NameSuffix"                       ,  "name_suffix"                    ,false), 
                new PropertyToElementMapping("Units"                            ,  "units"                          ,false), 
                new PropertyToElementMapping("IsEligibleBaseDataField"          ,  "is_eligible_base_data_field"    ,false), 
                new PropertyToElementMapping("IsIncludedAsRefDataSourceForCat"  ,  "is_included_as_ref_data_source_for_cat" ,false), 
                new PropertyToElementMapping("ReferenceOrderInCat"              ,  "reference_order_in_cat"         ,false), 
                new PropertyToElementMapping("IsExcludedFromSAMOS"              ,  "is_excluded_from_samos"         ,false), 
                new PropertyToElementMapping("NumericPrecision"                 ,  "numeric_precision"              ,false), 
                new PropertyToElementMapping("LatitudeFormat"                   ,  "latitude_format"                ,false), 
                new PropertyToElementMapping("LongitudeFormat"                  ,  "longitude_format"               ,false), 
                new PropertyToElementMapping("DatetimeFormat"                   ,  "datetime_value_format"          ,false), 
                new PropertyToElementMapping("TimeFormat"                       ,  "time_value_format"              ,false), 
                new PropertyToElementMapping("WindDirConvention"                ,  "wind_dir_convention"            ,false), 
                new PropertyToElementMapping("PressAdjustedToSeaLevel"          ,  "press_adjusted_sea_level"       ,false), 
                new PropertyToElementMapping("RadiometerDirection"              ,  "radiometer_direction"           ,false), 
                new PropertyToElementMapping("AnemometerZeroLineRefDeg"         ,  "anemometer_zero_ref_deg"        ,false), 
                new PropertyToElementMapping("DataFieldPosition"                ,  "data_field_position"            ,true), 
                new PropertyToElementMapping("LatLonDirectionFieldPosition"     ,  "lat_lon_direction_field_position" ,true), 
                new PropertyToElementMapping("DelimitedDataFieldCodeTranslations"  ,  "code_translation"            ,true), 
                new PropertyToElementMapping("CalcResultName"                   ,  "calc_result_name"               ,false), 
                new PropertyToElementMapping("StartCharPosition"                ,  "start_char_position"            ,true), 
                new PropertyToElementMapping("EndCharPosition"                  ,  "end_char_position"              ,true), 
                new PropertyToElementMapping("Type"                             ,  "physical_device_type"           ,false), 
                new PropertyToElementMapping("Manufacturer"                     ,  "manufacturer"                   ,false), 
                new PropertyToElementMapping("ModelNo"                          ,  "model"                          ,false), 
                new PropertyToElementMapping("SerialNo"                         ,  "serial_no"                      ,false), 
                new PropertyToElementMapping("Location"                         ,  "location"                       ,false), 
                new PropertyToElementMapping("IsNoCalibration"                  ,  "is_no_calibration"              ,false), 
                new PropertyToElementMapping("MeasRefSystem"                    ,  "meas_ref_system"                ,false), 
                new PropertyToElementMapping("XLocation"                        ,  "x_location"                     ,false), 
                new PropertyToElementMapping("YLocation"                        ,  "y_location"                     ,false), 
                new PropertyToElementMapping("ZLocation"                        ,  "z_location"                     ,false), 
                new PropertyToElementMapping("CDNumber"                         ,  "cd_number"                      ,false), 
                new PropertyToElementMapping("IsExternal"                       ,  "is_external"                    ,false), 
                new PropertyToElementMapping("TimeSourceDeviceID"               ,  "time_source_device_id"          ,false), 
                new PropertyToElementMapping("PhysicalDeviceCalibrations"       ,  "physical_device_calibration"    ,false), 
                new PropertyToElementMapping("PhysicalDeviceTests"              ,  "physical_device_test"           ,false), 
                new PropertyToElementMapping("ChildPhysicalDevices"             ,  "physical_device"                ,false), 
                new PropertyToElementMapping("DeviceImages"                     ,  "device_image"                   ,false), 
                new PropertyToElementMapping("File"                             ,  "callarel_file"                       ,false), 
                new PropertyToElementMapping("TimeServerProtocol"               ,  "time_server_protocol"           ,true), 
                new PropertyToElementMapping("ProtocolVersion"                  ,  "protocol_version"               ,false), 
            });


            // Keyed by property name, with the XML element name and flag as the value. For
            // example, "BaudRate" gives Name "baud_rate" and IsAcqBreaking true. A repeated
            // PropertyName in the list makes ToImmutableDictionary throw.
            _propertyNameToXmlElementName = new Lazy<ImmutableDictionary<string, PropertyChangeData>>(() => _mappingSource.Value.ToImmutableDictionary(k => k.PropertyName, v => new PropertyChangeData() {Name = v.XmlElementName, IsAcqBreaking = v.ChangeIsAcqBreaking}));
            // The reverse map, keyed by XML element name, so "baud_rate" gives Name "BaudRate".
            // This one throws if two entries share an element name.
            _xmlElementNameToPropertyName = new Lazy<ImmutableDictionary<string, PropertyChangeData>>(() => _mappingSource.Value.ToImmutableDictionary(k => k.XmlElementName, v => new PropertyChangeData() {Name = v.PropertyName, IsAcqBreaking = v.ChangeIsAcqBreaking}));
        }


        /// <summary>
        /// Runs inside the constructor with its shared context. It collects each manufacturer's
        /// other_model_id to use as the "model" id list. It also builds the id-list map and the two
        /// format maps, and reads the application and schema versions.
        /// </summary>
        private void loadNonLazyProperties(callarelEntities context) {
            // FUN FACT:  ALL MODELS MUST ALWAYS BELONG TO A MANUFACTURER.
            var manufacturingModelIds = context.manufacturers.Select(e => e.other_model_id.Value).ToArray();

            // Literal id arrays for five tables plus the model ids queried above. Every converter
            // that passes a removable flag tests membership in one of these arrays.
            var refs = new Dictionary<string, int[]> {
                {
                    "data_field_category",
                    new[] {
                        19,
                        20,
                        21
                    }
                }, {
                    "units",
                    new[] {
                        1
                    }
                }, {
                    "sentence_label",
                    new[] {
                        1
                    }
                }, {
                    "physical_device_type",
                    new[] {
                        1
                    }
                }, {
                    "manufacturer",
                    new[] {
                        1
                    }
                }, {
                    "model",
                    manufacturingModelIds
                }
            };

            // Frozen here, before any lazy loader can run, so the converters that index this map
            // find their table names.
            RefTableToOtherItemID = refs.ToImmutableDictionary();

            var tmp = new Dictionary<int, string[]>();
            foreach (var pdcfg in context.datetime_value_format) {
                // Splits a stored format string on '|'. For example, "yyyy-MM-dd|dd/MM/yyyy" gives
                // two .NET formats, and a null column stays null rather than becoming an empty
                // array.
                string[] formats = pdcfg.dotnet_format_string == null ? null : pdcfg.dotnet_format_string.Split('|');
                tmp.Add(pdcfg.datetime_value_format_id, formats);
            }
            DatetimeValueFormatToDotNetFormats = tmp.ToImmutableDictionary();

            // A new Dictionary is assigned here, so the time formats do not mix into the datetime
            // map, which is already frozen.
            tmp = new Dictionary<int, string[]>();
            foreach (var pdcfg in context.time_value_format) {
                string[] formats = pdcfg.dotnet_format_string == null ? null : pdcfg.dotnet_format_string.Split('|');
                tmp.Add(pdcfg.time_value_format_id, formats);
            }
            TimeValueFormatToDotNetFormats = tmp.ToImmutableDictionary();

            // GetExecutingAssembly returns the assembly that holds ReferenceModel, not necessarily
            // the host application. Its file version is read from the file at Location.
            var assem = Assembly.GetExecutingAssembly();
            var assemver = FileVersionInfo.GetVersionInfo(assem.Location);
            // Drops the last dotted part, so a file version a.b.c.d becomes a.b.c. A version with
            // no dot gives LastIndexOf -1, and Substring then throws ArgumentOutOfRangeException.
            ApplicationVersionNumber = assemver.FileVersion.Substring(0, assemver.FileVersion.LastIndexOf("."));

            // Single throws when no schema row is current or when several are. The exception is
            // wrapped in ApplicationException, escapes the constructor, and is then cached by the
            // Lazy behind Instance.
            try {
                DeviceConfigXmlVersionNumber = context.config_xml_schema_def.Single(x => x.is_current_schema_version).xml_schema_version;
            } catch (Exception exception) {
                throw new ApplicationException("Fatal Error:  Exactly one Device Configuration XML Schema must be current.", exception);
            }

        }

        #endregion Loading Immutable Lists

        #endregion Convert Reference POCO Collections into ImmutableDictionary with Alternative Immutable Key and Wrapper ViewModel Value
    }
}
