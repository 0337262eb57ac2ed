/*
 * Forms the shared base of configuration models: common properties, copy helpers for subclasses,
 * per-instance validation bookkeeping and a reflection-driven text search. Validate seeds
 * ValidationErrors from MVC model-state errors and uses IsCriticalValidationError to decide which
 * errors survive for disabled items. AddError, AddWarning and validateUserEditableReferenceModel
 * add to the same list through addItem, which drops duplicates. MatchesSearch walks properties
 * marked with IncludeInSearch and turns values into text via isSearchableType, and addSearchMatch
 * records at most one HTML-highlighted hit per model and property label. Subclasses supply
 * copying, XML round-tripping and DisplayOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.CFEModel.Interfaces;
using System.Xml.Linq;
using CALLAREL.CustomAttributes.Validation;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.Extensions;
using CALLAREL.Validation;
using System.Reflection;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// Class representing the base for all model classes that are part of the CALLAREL Configuration model.
    /// </summary>
    public abstract class ConfigModel : IConfigModel, IXmlObject, IModelWithState, IDisplayOrderedObject
    {
        #region Fields

        /// <summary>
        /// Shared reference model captured per instance; the constructor reads XML element names
        /// from it and Ship resolves ships through it.
        /// </summary>
        protected readonly ReferenceModel _referenceModel;

        /// <summary>
        /// XML element names for the common properties, resolved once in the constructor so
        /// subclass GetXml and LoadXml code can use them.
        /// </summary>
        protected readonly string _propNameXmlElementName;
        protected readonly string _propDescriptionXmlElementName;
        protected readonly string _propCommentXmlElementName;
        protected readonly string _propKeywordsXmlElementName;

        /// <summary>
        /// Cache behind Ship; null means not resolved yet, so the getter looks the ship up by
        /// ShipID.
        /// </summary>
        protected ShipModel _ship;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// New instances start in the Unchanged state with an empty Relationships list.
        /// </summary>
        protected ConfigModel()
        {
            _referenceModel = ReferenceModel.Instance;

            Relationships = new List<RelationshipModel>();

            State = CallarelModelState.Unchanged;

            // The reference model's property-to-element map must hold entries for the four keys
            // Name, Description, Comment and Keywords for construction to complete.
            _propNameXmlElementName           = _referenceModel.PropertyNameToXmlElementName["Name"].Name;
            _propDescriptionXmlElementName    = _referenceModel.PropertyNameToXmlElementName["Description"].Name;
            _propCommentXmlElementName        = _referenceModel.PropertyNameToXmlElementName["Comment"].Name;
            _propKeywordsXmlElementName       = _referenceModel.PropertyNameToXmlElementName["Keywords"].Name;
        }

        #endregion Constructors

        #region Public Properties

        public virtual bool IsReadOnly { get; set; } = false;

        [CriticalRequired(ErrorMessage = "Type is required.")]
        public ConcreteType ConfigModelType { get; protected set; }

        [CriticalRequired]
        public virtual Guid ID { get; set; }

        /// <summary>
        /// The base getter has no setter or initializer, so it returns null unless a subclass
        /// overrides it.
        /// </summary>
        [IncludeInSearch(false, "Name")]
        public virtual string Name { get; }

        public virtual int ShipID { get; set; }

        public virtual ShipModel Ship
        {
            get
            {
                // Once a ship is cached, later changes to ShipID alone do not change what Ship
                // returns; only the setter updates both.
                if (_ship != null) return _ship;

                _ship = _referenceModel.Ships[ShipID];
                return _ship;
            }

            set
            {
                _ship = value;
                // Keeps ShipID in step with the assigned ship so the cached object and the ID
                // agree.
                ShipID = _ship.ID;
            }
        }

        [CriticalStringLength(2000, ErrorMessage = "Description cannot be more than 2000 characters.")]
        [IncludeInSearch(false, "Description")]
        [AllowHtml]
        [AllowOnlyControlChar(null)]
        public virtual string Description { get; set; }

        [CriticalStringLength(2000, ErrorMessage = "Comment cannot be more than 2000 characters.")]
        [IncludeInSearch(false, "Comment")]
        [AllowHtml]
        [AllowOnlyControlChar(null)]
        public virtual string Comment { get; set; }

        [CriticalStringLength(256, ErrorMessage = "Keywords cannot be more than 256 characters.")]
        [IncludeInSearch(false, "Keywords")]
        public virtual string Keywords { get; set; }

        public List<RelationshipModel> Relationships { get; set; }
        public CallarelModelState State { get; set; }
        public abstract short DisplayOrder { get; set; }

        /// <summary>
        /// True only for data field definitions whose chosen category yields numeric values.
        /// Example: category Latitude with format Decimal Degrees gives true, while Latitude with
        /// any other format or none gives false. Other gives false, and any category name not
        /// listed falls to default and gives true. Every other model type, and a data field with no
        /// category selected, gives false.
        /// </summary>
        public bool IsNumeric
        {
            get
            {
                if (!(this is DataFieldDefinitionModel))
                {
                    return false;
                }

                var def = (DataFieldDefinitionModel)this;

                if (def.Category.SelectedRefModel == null) return false;

                // which argument methods are numeric?
                switch (def.Category.SelectedRefModel.Name)
                {
                    case "Other":
                        return false;
                    case "Latitude":
                        return def.LatitudeFormat != null && (def.LatitudeFormat.Name == "Decimal Degrees");
                    case "Longitude":
                        return def.LongitudeFormat != null && (def.LongitudeFormat.Name == "Decimal Degrees");
                    case "Datetime":
                        return def.DatetimeFormat != null && (def.DatetimeFormat.Name == "ddMMyy" ||
                                                              def.DatetimeFormat.Name == "MMddyy" ||
                                                              def.DatetimeFormat.Name == "yyyyddd");
                    case "Time":
                        return def.TimeFormat != null && (def.TimeFormat.Name == "HHmmss.f");
                    default:
                        return true;
                }
            }
        }

        #endregion Public Properties

        /// <summary>
        /// Copies the common editable values onto a fresh copy and marks it Added so it is treated
        /// as new; ID, Name and Relationships are not carried over here. Assigning Ship goes
        /// through the setter, so ShipID follows, and reading source.Ship may trigger its lookup.
        /// </summary>
        protected void setConfigModelCopyProperties(ConfigModel source, ConfigModel copy)
        {
            copy.Ship        = source.Ship;
            copy.Description = source.Description;
            copy.Comment     = source.Comment;
            copy.Keywords    = source.Keywords;
            copy.State       = CallarelModelState.Added;
        }

        /// <summary>
        /// Each copy helper transfers only the values of its own type level; GetCopy
        /// implementations combine them with setConfigModelCopyProperties.
        /// </summary>
        protected void setSensorInterfaceCopyProperties(SensorInterfaceModel source, SensorInterfaceModel copy)
        {
            copy.DisplayName  = source.DisplayName;
            copy.IsEnabled    = source.IsEnabled;
            copy.DisplayOrder = source.DisplayOrder;
        }

        protected void setComInterfaceCopyProperties(ComInterfaceModel source, ComInterfaceModel copy)
        {
            copy.ComPort       = source.ComPort;
            copy.Parity        = source.Parity;
            copy.StopBits      = source.StopBits;
            copy.BaudRate      = source.BaudRate;
            copy.DataBits      = source.DataBits;
            copy.FlowControl   = source.FlowControl;
        }

        /// <summary>
        /// DisplayOrder is copied as-is, so a copy takes the same position as its source unless the
        /// caller changes it afterwards.
        /// </summary>
        protected void setMessageDefCopyProperties(MessageDefinitionModel source, MessageDefinitionModel copy)
        {
            copy.DisplayName             = source.DisplayName;
            copy.Delimiters              = source.Delimiters;
            copy.LogFolderPath           = source.LogFolderPath;
            copy.IsEnabled               = source.IsEnabled;
            copy.IsLogged                = source.IsLogged;
            copy.TerminationCharacter    = source.TerminationCharacter;
            copy.IsRelayViaUdpBroadcast  = source.IsRelayViaUdpBroadcast;
            copy.UdpBroadcastPortNo      = source.UdpBroadcastPortNo;
            copy.PolledCommandPrompt     = source.PolledCommandPrompt;
            copy.PolledQueueOrder        = source.PolledQueueOrder;
            copy.DisplayOrder            = source.DisplayOrder;
        }

        protected void setDataFieldDefCopyProperties(DataFieldDefinitionModel source, DataFieldDefinitionModel copy)
        {
            // The copy keeps its own Category and Units instances from the constructor; only the
            // selections and user-entered values are carried over. The format selections are
            // shared reference items.
            copy.Category.SelectedRefModel        = source.Category.SelectedRefModel;
            copy.Category.UserEnteredValue        = source.Category.UserEnteredValue;
            copy.DisplayName                      = source.DisplayName;
            copy.NameSuffix                       = source.NameSuffix;
            copy.Units.SelectedRefModel           = source.Units.SelectedRefModel;
            copy.Units.UserEnteredValue           = source.Units.UserEnteredValue;
            copy.IsEligibleBaseDataField          = source.IsEligibleBaseDataField;
            copy.IsIncludedAsRefDataSourceForCat  = source.IsIncludedAsRefDataSourceForCat;
            copy.ReferenceOrderInCat              = source.ReferenceOrderInCat;
            copy.NumericPrecision                 = source.NumericPrecision;
            copy.DisplayOrder                     = source.DisplayOrder;

            copy.IsExcludedFromSAMOS              = source.IsExcludedFromSAMOS;
            copy.LatitudeFormat                   = source.LatitudeFormat;
            copy.LongitudeFormat                  = source.LongitudeFormat;
            copy.DatetimeFormat                   = source.DatetimeFormat;
            copy.TimeFormat                       = source.TimeFormat;
            copy.WindDirConvention                = source.WindDirConvention;
            copy.PressAdjustedToSeaLevel          = source.PressAdjustedToSeaLevel;
            copy.RadiometerDirection              = source.RadiometerDirection;
            copy.AnemometerZeroLineRefDeg         = source.AnemometerZeroLineRefDeg;
        }

        public abstract ConfigModel GetCopy();

        public abstract XElement GetXml();

        /// <summary>
        /// Parses the text into an element and hands it to the subclass's element overload;
        /// malformed XML throws from XElement.Parse before the subclass sees anything.
        /// </summary>
        public void LoadXml(string xml)
        {
            LoadXml(XElement.Parse(xml));
        }

        public abstract void LoadXml(XElement xml);

        #region Validation

        /// <summary>
        /// Filled by Validate and the AddError and AddWarning helpers; null until one of them runs.
        /// </summary>
        public List<ConfigValidationError> ValidationErrors { get; set; }
        /// <summary>
        /// Per-instance lock taken only by IsCriticalValidationError.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Decides whether non-critical errors are reported. Sensor interfaces use their own flag.
        /// Message definitions need their own flag and, when known, the owner's. Data fields depend
        /// only on the owner and count as enabled when the owner state is unknown. Every other type
        /// counts as enabled. Example: a message definition with IsEnabled true and IsEnabledOwner
        /// false gives false.
        /// </summary>
        public bool IsEnabledAllOwners
        {
            get
            {
                if (this is SensorInterfaceModel)
                {
                    //sensor interface must be enabled for it to collect data
                    return ((SensorInterfaceModel)this).IsEnabled;
                }

                if (this is MessageDefinitionModel)
                {
	                var msgDef = (MessageDefinitionModel)this;
                    if (!msgDef.IsEnabledOwner.HasValue)
                        return msgDef.IsEnabled;

                    return (msgDef.IsEnabled && msgDef.IsEnabledOwner.Value);
                }

                if (this is DataFieldDefinitionModel)
                {
	                var dfDef   = (DataFieldDefinitionModel)this;
                    if (!dfDef.IsEnabledOwner.HasValue)
                        return true;

                    return dfDef.IsEnabledOwner.Value;
                }

                return true;
            }
        }

        /// <summary>
        /// Starts a fresh ValidationErrors list on every call, so entries added before the call are
        /// discarded. Each model-state error becomes an entry, but when the item or an owner is
        /// disabled only errors matching a critical attribute are kept. The friendly name is passed
        /// as null, so entries keep the raw model-state key.
        /// </summary>
        public virtual void Validate(ModelStateDictionary modelState)
        {
            ValidationErrors = new List<ConfigValidationError>();

            if (modelState != null && !modelState.IsValid)
            {
                foreach (var modelError in modelState.Where(s => s.Value.Errors.Any()))
                {
                    var propertyName = modelError.Key;

                    foreach (var err in modelError.Value.Errors)
                    {
                        var isCriticalError = IsCriticalValidationError(propertyName, err.ErrorMessage);

                        if (IsEnabledAllOwners || isCriticalError)
                        {
                            AddError(propertyName, err.ErrorMessage, null, isCriticalError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An error is critical when the named property carries an attribute implementing
        /// ICriticalValidationAttribute whose BaseErrorMessage equals the error text exactly. The
        /// key is looked up as one public property of the runtime type, so a dotted key such as
        /// Category.UserEnteredValue finds no property and counts as non-critical.
        /// </summary>
        public bool IsCriticalValidationError(string propertyName, string valErrorMsg)
        {
            bool isCritical;

            lock (_lockObject)
            {
                var configModelType         = GetType();
                var propOrField             = configModelType.GetProperty(propertyName);
                var customCriticalValAttrbs = propOrField == null
                                              ? Enumerable.Empty<object>()
                                              : propOrField.GetCustomAttributes(true).Where(a => a is ICriticalValidationAttribute);
                // Reuses the sequence when it is already an array and otherwise materializes it,
                // so the attribute filter runs only once.
                var criticalValAttrbs       = customCriticalValAttrbs as object[] ?? customCriticalValAttrbs.ToArray();
                if (!criticalValAttrbs.Any())
                {
                    isCritical = false;
                }
                else
                {
                    isCritical = false;

                    foreach (var valAttrb in criticalValAttrbs.Select(a => (ICriticalValidationAttribute)a))
                    {
                        //This works b/c we don't currently have any models with custom validation attributes for individual property members.
                        if (valAttrb.BaseErrorMessage == valErrorMsg)
                        {
                            isCritical = true;
                            break;
                        }
                    }
                }
            }

            return isCritical;
        }

        /// <summary>
        /// Records the entry through addItem at Critical or Error level. When a model-state
        /// dictionary is given, the error is also registered there so MVC validation output shows
        /// it.
        /// </summary>
        public void AddError(string propertyName, string errorMessage, ref ModelStateDictionary modelState, string propertyFriendlyName = null, bool isCriticalError = false)
        {
            addItem(propertyName, propertyFriendlyName, errorMessage, isCriticalError ? ErrorLevel.Critical : ErrorLevel.Error);

            //add to modelState if not null
            if (modelState != null)
            {
                modelState.AddModelError(propertyName, errorMessage);
            }
        }

        /// <summary>
        /// Overload for callers without a model-state dictionary; the error goes only into
        /// ValidationErrors.
        /// </summary>
        public void AddError(string propertyName, string errorMessage, string propertyFriendlyName, bool isCriticalError)
        {
            ModelStateDictionary nullModelState = null;
            AddError(propertyName, errorMessage, ref nullModelState, propertyFriendlyName, isCriticalError);
        }

        public void AddWarning(string propertyName, string warningMessage, string propertyFriendlyName = null)
        {
            addItem(propertyName, propertyFriendlyName, warningMessage, ErrorLevel.Warning);
        }

        /// <summary>
        /// Creates the list on first use. An entry with the same property name, message and level
        /// as an existing one is dropped, so repeated checks do not stack, and the friendly name
        /// plays no part in that comparison. Example: adding the same Description error twice keeps
        /// one entry, while the same text once as Warning and once as Error keeps both.
        /// </summary>
        private void addItem(string propertyName, string propertyFriendlyName, string errorMessage, ErrorLevel level)
        {
            var ve = new ConfigValidationError(this, propertyName, errorMessage, level);

            if (!string.IsNullOrEmpty(propertyFriendlyName))
            {
                ve.FriendlyName = propertyFriendlyName;
            }

            if (ValidationErrors == null)
            {
                ValidationErrors = new List<ConfigValidationError>();
            }
            //don't add if is a duplicate
            else if (ValidationErrors.Any(e => e.PropertyName == propertyName && e.ErrorMessage == errorMessage && e.Level == level))
            {
                return;
            }

            ValidationErrors.Add(ve);
        }

        /// <summary>
        /// No selection is a critical error keyed to PropertyName.SelectedRefModel.ID. Choosing the
        /// Other item with an empty user value is a non-critical error keyed to
        /// PropertyName.UserEnteredValue. Any other state adds nothing.
        /// </summary>
        protected void validateUserEditableReferenceModel(ConfigModel parentModel, UserEditableReferenceModel ueRefModel,
                                                          ref ModelStateDictionary modelState)
        {
            //Validate not null selection
            var errorPropName = "";
            var errorMessage  = "";

            var isCritical    = false;

            //Options aren't null b/c those are the default values for each UserEditableRefModel (probably only that one would be null)
            if (ueRefModel.SelectedRefModel == null)
            {
                errorPropName = ueRefModel.PropertyName + ".SelectedRefModel.ID";
                errorMessage = "A " + ueRefModel.FriendlyName + " must be selected.";
                isCritical = true;
            }
            //Validate empty string for others
            else if (ueRefModel.SelectedRefModel.IsOtherItem && String.IsNullOrEmpty(ueRefModel.UserEnteredValue))
            {
                errorPropName = ueRefModel.PropertyName + ".UserEnteredValue";
                errorMessage = "\"" + ueRefModel.SelectedRefModel.Name + "\" is selected.  A value must be entered here.";
            }
            else
            {
                // A valid selection returns before AddError, so nothing is recorded.
                return;
            }

            AddError(errorPropName, errorMessage, ref modelState, ueRefModel.FriendlyName, isCritical);
        }

        #endregion Validation

        #region Search

        /// <summary>
        /// Returns every hit for this model, at most one per property label. Only properties marked
        /// with IncludeInSearch, declared here or inherited, are examined; the attribute supplies
        /// the label and whether child objects and lists are searched too.
        /// </summary>
        public List<SearchMatch> MatchesSearch(string searchString)
        {
            var modelMatches = new List<SearchMatch>();

            var searchableProperties = this.GetType().GetProperties().Where(p =>
                                                                            Attribute.IsDefined(p,
                                                                                                typeof(
                                                                                                    IncludeInSearchAttribute),
                                                                                                true));
            foreach (var prop in searchableProperties)
            {
                var attrb = (IncludeInSearchAttribute)Attribute.GetCustomAttribute(prop, typeof(IncludeInSearchAttribute), true);
                searchObject(searchString, prop.GetValue(this), attrb.SearchMarkedChildProperties, attrb.PropertyFriendlyName, ref modelMatches);
            }

            return modelMatches;
        }

        /// <summary>
        /// Values that isSearchableType can render as text are matched directly. Otherwise, when
        /// the attribute allows children, a single object is searched by its own marked properties.
        /// A list is searched item by item and stops at the first item that adds a hit, which
        /// bounds the cost on large lists.
        /// </summary>
        private void searchObject(string searchString, object propertyValueToSearch, bool searchChildren, string propertyFriendlyName, ref List<SearchMatch> modelMatches)
        {
            if (propertyValueToSearch == null) return;

            string stringValue;
            if (isSearchableType(propertyValueToSearch, out stringValue))
            {
                addSearchMatch(propertyFriendlyName, stringValue, searchString, ref modelMatches);
            }
            else
            {
                if (!searchChildren) return;
            
                if (propertyValueToSearch is System.Collections.IEnumerable)
                {
                    //limit searching children lists to one match per list because could be large
                    foreach (var valItem in (System.Collections.IEnumerable)propertyValueToSearch)
                    {
                        var prevMatchCount = modelMatches.Count;

                        doObjectSearch(searchString, valItem, ref modelMatches);

                        //did the search find a match?
                        if (modelMatches.Count > prevMatchCount)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    doObjectSearch(searchString, propertyValueToSearch, ref modelMatches);
                }
            }
        }

        /// <summary>
        /// Searches only one level deep: marked child properties whose values are not
        /// text-convertible are skipped, so objects nested below a child are not reached. Hits are
        /// still recorded under this model's ID, not the child's.
        /// </summary>
        private void doObjectSearch(string searchString, object propertyValueToSearch, ref List<SearchMatch> modelMatches)
        {
            var searchableProperties = propertyValueToSearch.GetType().GetProperties().Where(p =>
                                                                                             Attribute.IsDefined(p,
                                                                                                                 typeof(
                                                                                                                     IncludeInSearchAttribute),
                                                                                                                 true));
            foreach (var compProp in searchableProperties)
            {
                var compPropVal = compProp.GetValue(propertyValueToSearch);
                if (compPropVal == null) continue;

                string stringValue;
                if (!isSearchableType(compPropVal, out stringValue)) continue;

                var attrb = (IncludeInSearchAttribute)Attribute.GetCustomAttribute(compProp, typeof(IncludeInSearchAttribute), true);
                searchObject(searchString, compPropVal, attrb.SearchMarkedChildProperties, attrb.PropertyFriendlyName, ref modelMatches);
            }
        }

        /// <summary>
        /// Escapes the search text so it matches literally and ignores case. A model gets at most
        /// one hit per label, checked by this model's ID and the friendly name. The stored HTML is
        /// the encoded value with each occurrence wrapped in code tags, trimmed when longer than
        /// 300 characters around the first highlight whose text equals the search string as typed.
        /// </summary>
        protected void addSearchMatch(string propFriendlyName, string propValue, string searchString, ref List<SearchMatch> searchMatches)
        {
            if (propValue == null || searchString == null || searchMatches == null)
            {
                return;
            }

            //Searches are currently case insensitive.  If exact string matches are desired in the future a toggle could be supported.
            var pattern = System.Text.RegularExpressions.Regex.Escape(searchString);

            //Check if this objects has already been added (b/c there were multiple matches against the same property)
            var alreadyMatched = searchMatches.FirstOrDefault(m => m.id == ID && m.property == propFriendlyName);
            if (alreadyMatched != null)
            {
                return;
            }

            //Do a case-insensitive regex word match search but preserve original case in return string
            if (!System.Text.RegularExpressions.Regex.IsMatch(propValue, pattern, 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return;
            {
                var matchResult = highlightMatches(propValue, pattern);

                var modreadMatch = matchResult;
                // Example: for a 500-character result, a highlight ending at 120 keeps characters
                // 0 to 299 plus a trailing ellipsis. A highlight ending at 450 gives a start of
                // 450 - 300 + 10 = 160 and takes 300 characters, 160 to 459, between ellipses. The
                // length shrinks when fewer than 300 characters remain after the start.
                if (modreadMatch.Length > 300)
                {
                    var match = "<code>" + System.Web.HttpUtility.HtmlEncode(searchString) + "</code>";
                    var matchEndIndex = modreadMatch.IndexOf(match) + match.Length;
                    if (matchEndIndex <= 300)
                    {
                        modreadMatch = modreadMatch.Substring(0, 300) + " ...";
                    }
                    else
                    {
                        var substrStartIndex = (matchEndIndex - 300) + 10;
                        var substrLength = (substrStartIndex + 300) > modreadMatch.Length ?
                                           modreadMatch.Length - substrStartIndex :
                                           300;
                        modreadMatch = "... " + modreadMatch.Substring(substrStartIndex, substrLength) + " ...";
                    }
                }

                // The type label comes from the reference model's metadata for ConfigModelType, so
                // that type needs an entry there.
                searchMatches.Add(new SearchMatch
                {
                    id = ID,
                    type = ReferenceModel.Instance.ConcreteTypeMetadata[ConfigModelType].FriendlyTypeName,
                    property = propFriendlyName,
                    htmlString = modreadMatch
                });
            }
        }

        /// <summary>
        /// Rebuilds the value, HTML-encoding the text between matches and wrapping each match in
        /// code tags while keeping its original case. Example: value Wind &lt;A&gt; with pattern
        /// wind gives &lt;code&gt;Wind&lt;/code&gt; &amp;lt;A&amp;gt;.
        /// </summary>
        private static string highlightMatches(string propValue, string pattern)
        {
            var sb = new System.Text.StringBuilder();
            var last = 0;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(propValue, pattern,
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                sb.Append(System.Web.HttpUtility.HtmlEncode(propValue.Substring(last, m.Index - last)));
                sb.Append("<code>").Append(System.Web.HttpUtility.HtmlEncode(m.Value)).Append("</code>");
                last = m.Index + m.Length;
            }
            sb.Append(System.Web.HttpUtility.HtmlEncode(propValue.Substring(last)));
            return sb.ToString();
        }

        /// <summary>
        /// Converts the value types the search understands into text and reports whether it did.
        /// Strings, numbers, reference items by name, DateTime in the universal sortable u format,
        /// user-editable references and files by file name are covered. Any other type returns
        /// false with an empty string.
        /// </summary>
        private bool isSearchableType(object value, out string valueAsString)
        {
            valueAsString = "";

            if (value is string)
            {
                valueAsString = (string)value;
                return true;
            }

            if (value.IsNumericType())
            {
                valueAsString = value.ToString();
                return true;
            }

            if (value is RefModel)
            {
                valueAsString = ((RefModel)value).Name;
                return true;
            }

            if (value is DateTime)
            {
                valueAsString = ((DateTime)value).ToString("u");
                return true;
            }

            if (value is UserEditableReferenceModel)
            {
                // Example: selection Other with entered value Deck gives Other Deck, while no
                // selection with Deck gives the text with a leading space.
                var ueRef = value as UserEditableReferenceModel;

                if (ueRef.SelectedRefModel != null)
                {
                    valueAsString = ueRef.SelectedRefModel.Name;
                }

                if (!String.IsNullOrEmpty(ueRef.UserEnteredValue))
                {
                    valueAsString = valueAsString + " " + ueRef.UserEnteredValue;
                }

                // A user-editable reference always counts as searchable, even when both parts are
                // empty and the text stays empty.
                return true;
            }

            if (value is CallarelFileModel)
            {
                valueAsString = ((CallarelFileModel)value).FileName;
                return true;
            }

            return false;
        }

        #endregion Search
    }

    /// <summary>
    /// One search hit as returned to callers: the owning model's ID, its friendly type name, the
    /// property label and the highlighted HTML snippet.
    /// </summary>
    public class SearchMatch
    {
        public Guid id { get; set; }
        public string type { get; set; }
        public string property { get; set; }
        public string htmlString { get; set; }
    }
}
