/*
 * Models an automatic event trigger as a tree of rules that is saved to and loaded from XML,
 * loaded from JSON, checked against its containing event template, and evaluated at run time. The
 * view model holds a list of TriggerRule objects; the TriggerRule.FromXML and
 * TriggerRule.ParseJSON factories pick the concrete subclass from the rule type and recurse
 * through TriggerRuleGroup, so nested groups survive a round trip. Sensor and meta-item rules
 * record when their condition first became true, fed by their Update methods, and Evaluate
 * compares the elapsed whole seconds with TimeLimit, while groups combine their children with all
 * or any. Validation walks the same tree, reporting empty groups, empty GIS shapes and rules whose
 * target is gone, and counts the non-group rules.
 */
using NLog;
using Newtonsoft.Json.Linq;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    /// <summary>
    /// Trigger element whose rules are stored in TriggerRules and written to XML as a "Condition"
    /// element; IsStartStopTrigger switches it between an ordinary trigger that must start action
    /// sequences and a start/stop trigger that may have none.
    /// </summary>
    public class AutoTriggerItemViewModel : TriggerItemBaseViewModel
    {
        #region Fields

        /// <summary>
        /// Backing field for IsStartStopTrigger; writing it directly skips the rule filtering and
        /// icon update done by the property setter.
        /// </summary>
        private bool _isStartStopTrigger;

        #endregion 

        
        #region Properties
        /// <summary>
        /// Top-level rules; nested rules live in TriggerRuleGroup.RulesInGroup. Rules are replaced
        /// as a whole list by the loaders and by the IsStartStopTrigger setter, so callers should
        /// not hold on to an old list instance.
        /// </summary>
        public List<TriggerRule> TriggerRules { get; set; }

        /// <summary>
        /// Setting true prunes TriggerRules and updates the icon, so the order of assignment
        /// matters: the loaders fill TriggerRules first and set this afterwards so the pruning
        /// works on the loaded rules.
        /// </summary>
        public bool IsStartStopTrigger
        {
            get => _isStartStopTrigger;
            set
            {
                // The field is stored before the pruning, and setting false only stores it;
                // nothing is restored when switching back.
                _isStartStopTrigger = value;
                //When we switch to auto-start/stop, only the EventStart and EventStop rules are kept
                if (value)
                {
                    // The filter runs only when there are two or more rules. Example: [RuleGroup,
                    // EventStart] becomes [EventStart] and the icon turns green, but a single
                    // RuleGroup is left in place because the count is 1.
                    if (TriggerRules.Count() > 1)
                    {
                        //Preserve only the EventStart/Stop rules when switching to start/stop
                        TriggerRules = TriggerRules.Where(r => (r.RuleType == TriggerRule.RuleTypes.EventStart || r.RuleType == TriggerRule.RuleTypes.EventStop)).ToList();
                    }

                    // The icon follows only the first remaining rule; with no EventStart or
                    // EventStop rule first (or none left) the icon is left as it is.
                    if (TriggerRules.FirstOrDefault()?.RuleType == TriggerRule.RuleTypes.EventStart)
                        _fontAwesomeIcon = "text-success fa fa-lg fa-play-circle";//green
                    else if (TriggerRules.FirstOrDefault()?.RuleType == TriggerRule.RuleTypes.EventStop)
                        _fontAwesomeIcon = "text-danger fa fa-lg fa-stop-circle";//red
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A new trigger starts as an ordinary trigger holding one empty rule group with a fresh
        /// ID; with IsAll_Clause at its default false the group is an "any" group.
        /// </summary>
        public AutoTriggerItemViewModel() : base()
        {
            UIAttributes = new UIInfo { IsCustomizable = false };
            ShowLabelPosition = false;
            // TriggerRules must exist before IsStartStopTrigger is set below, since the setter
            // reads it.
            TriggerRules = new List<TriggerRule>();
            TriggerRules.Add(new TriggerRuleGroup { ID = Guid.NewGuid() });

            // Setting false only stores the flag, so the starting rule group is kept.
            IsStartStopTrigger = false;
        }

        /// <summary>
        /// Loading from XML fills TriggerRules and, when the attribute is present,
        /// IsStartStopTrigger; when the attribute is missing the flag keeps its default of false.
        /// </summary>
        public AutoTriggerItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            // LoadXml runs before the UI settings so that nothing it sets is later overwritten.
            LoadXml(xmlToLoad);
            UIAttributes = new UIInfo { IsCustomizable = false };
            ShowLabelPosition = false;
        }

        /// <summary>
        /// Reads only the first entry of the JSON "TriggerRules" array; any further entries are not
        /// loaded. A missing key leads to an exception from the indexer chain.
        /// </summary>
        public AutoTriggerItemViewModel(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
        {
            UIAttributes = new UIInfo { IsCustomizable = false };
            ShowLabelPosition = false;
            // TriggerRules is assigned before IsStartStopTrigger so that the setter can prune the
            // loaded rule and pick the icon from it.
            TriggerRules = new List<TriggerRule>() { TriggerRule.ParseJSON(jsonToLoad["TriggerRules"][0]) };

            // Setting true here may change the icon to the play or stop icon when the single
            // loaded rule is an EventStart or EventStop rule.
            IsStartStopTrigger = jsonToLoad["IsStartStopTrigger"].Value<bool>();

            _logger.Trace("Done loading Automatic Trigger from JSON");
        }

        #endregion

        #region HelperClasses
        /// <summary>
        /// Base rule type that holds the ID, rule type and TimeLimit shared by every rule, and
        /// hosts the static factories that turn XML or JSON into the right subclass. Its own
        /// Evaluate always returns false, so a plain TriggerRule never fires by itself.
        /// </summary>
        public class TriggerRule : IXmlObject
        {
            #region Fields

            /// <summary>
            /// One NLog logger per rule instance, used by the subclasses through the protected
            /// field.
            /// </summary>
            protected Logger _logger = LogManager.GetCurrentClassLogger();

            protected long _evalToTrueStartTime = -1; //Ticks at which this rule started evaluating to true.  -1 indicates this rule is not currently evaluating to true

            #endregion


            #region Properties

            public Guid ID { get; set; }
            /// <summary>
            /// Virtual so that each subclass can pin its own type with a getter; the inherited
            /// setter still runs when the base loaders assign it, but the subclass getter then
            /// ignores the stored value.
            /// </summary>
            public virtual RuleTypes RuleType { get; set; }

            /// <summary>
            /// Indicates how many seconds a rule must keep evaluating to true before it is considered to pass.
            /// </summary>
            public int TimeLimit { get; set; }

            #endregion

            #region Constructors

            public TriggerRule() { }
            /// <summary>
            /// Reads only the shared attributes; subclass constructors call their own LoadXml
            /// afterwards for their extra data, because the base LoadXml is not virtual and the
            /// subclass versions hide it with "new".
            /// </summary>
            public TriggerRule(XElement xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            /// <summary>
            /// Reads the shared JSON fields; subclass constructors chain to this before reading
            /// their own keys.
            /// </summary>
            public TriggerRule(Newtonsoft.Json.Linq.JToken jsonToLoad)
            {
                // A blank or whitespace ID becomes Guid.Empty instead of failing Guid.Parse.
                ID = (string.IsNullOrWhiteSpace(jsonToLoad["ID"].Value<string>()) ? Guid.Empty : Guid.Parse(jsonToLoad["ID"].Value<string>()));
                RuleType = (RuleTypes)jsonToLoad["RuleType"].Value<int>();
                // A missing or blank TimeLimit becomes 0, so such a rule needs no waiting time
                // once it is true.
                TimeLimit = jsonToLoad["TimeLimit"] == null? 0 : (string.IsNullOrWhiteSpace(jsonToLoad["TimeLimit"].Value<string>()) ? 0 : jsonToLoad["TimeLimit"].Value<int>());

                _logger.Trace("Done loading trigger rule from JSON");
            }

            #endregion

            #region Enums

            /// <summary>
            /// JSON carries these as their numbers and XML as their names; for example a JSON
            /// RuleType of 60 or an XML rule-type of "SensorValue" both select TriggerRuleSensor in
            /// the factories below.
            /// </summary>
            public enum RuleTypes
            { GIS = 50, SensorValue = 60, MetaItem = 70, EventStart = 80, EventStop = 90, RuleGroup = 100 }

            #endregion

            #region Methods

            /// <summary>
            /// Overridden by groups, sensor and meta-item rules; every other rule, including
            /// EventStart and EventStop rules built by the factories as plain TriggerRule objects,
            /// reports false.
            /// </summary>
            public virtual bool Evaluate(DateTime timestamp)
            {
                return false;
            }

            /// <summary>
            /// Goes through the virtual ToXML, so a subclass instance reached through this method
            /// still writes its own extra attributes and children.
            /// </summary>
            public XElement GetXml()
            {
                return ToXML();
            }

            /// <summary>
            /// Errors are logged rather than thrown: a null node returns at once, and a parse
            /// failure part-way leaves the later properties at their previous values.
            /// </summary>
            public void LoadXml(XElement xmlToLoad)
            {
                if (xmlToLoad == null)
                {
                    _logger.Error("Error parsing AutoTriggerRule!  Passed node is null.");
                    return;
                }
                try
                {
                    // ID and rule-type are required; a missing attribute throws inside the try and
                    // is caught below.
                    ID = Guid.Parse(xmlToLoad.Attribute("id").Value);
                    // Enum.Parse takes the name written by ToXML, and also accepts a numeric
                    // string such as "60".
                    RuleType = (RuleTypes)Enum.Parse(typeof(RuleTypes), xmlToLoad.Attribute("rule-type").Value);
                    // Optional attribute; when absent TimeLimit falls back to 0.
                    TimeLimit = xmlToLoad.Attribute("time-limit") == null ? 0 : int.Parse(xmlToLoad.Attribute("time-limit").Value);

                    _logger.Trace("Done loading trigger rule from XML");
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error parsing EventTemplate AutoTriggerRule!  XML:" + xmlToLoad.ToString());
                }
            }

            /// <summary>
            /// Parses the text and then reads through the base LoadXml, so only id, rule-type and
            /// time-limit are taken from the string.
            /// </summary>
            public void LoadXml(string xml)
            {
                LoadXml(XElement.Parse(xml));
            }

            /// <summary>
            /// Writes the shared "Rule" element; subclasses call this first and then add their own
            /// attributes and children to the returned element.
            /// </summary>
            public virtual XElement ToXML()
            {
                _logger.Trace("Serializing trigger rule {0} to XML", ID.ToString());
                // rule-type is written as the enum name, which is the form FromXML reads back with
                // Enum.Parse.
                XElement retElement = new XElement("Rule",
                    new XAttribute("id", ID.ToString()),
                    new XAttribute("rule-type", RuleType.ToString()),
                    new XAttribute("time-limit", TimeLimit.ToString()));

                _logger.Trace("Done serializing trigger rule {0}", ID.ToString());
                return retElement;
            }

            /// <summary>
            /// Chooses the concrete class from the numeric JSON RuleType; anything not listed,
            /// including EventStart, EventStop and numbers outside the enum, becomes a plain
            /// TriggerRule that keeps the stored type.
            /// </summary>
            public static TriggerRule ParseJSON(Newtonsoft.Json.Linq.JToken triggerRuleObject)
            {
                TriggerRule retVal = null;

                switch ((RuleTypes)triggerRuleObject["RuleType"].Value<int>())
                {
                    case RuleTypes.RuleGroup: retVal = new TriggerRuleGroup(triggerRuleObject); break;
                    case RuleTypes.GIS: retVal = new TriggerRuleGIS(triggerRuleObject); break;
                    case RuleTypes.SensorValue: retVal = new TriggerRuleSensor(triggerRuleObject); break;
                    case RuleTypes.MetaItem: retVal = new TriggerRuleMetaItem(triggerRuleObject); break;
                    // A plain TriggerRule keeps the RuleType it read, so an EventStart or
                    // EventStop rule still reports that type to the IsStartStopTrigger setter and
                    // to validation.
                    default: retVal = new TriggerRule(triggerRuleObject); break;
                }

                return retVal;
            }
            /// <summary>
            /// XML counterpart of ParseJSON: the rule-type attribute picks the subclass, and group
            /// constructors call back into this for their children, which gives recursion through
            /// nested groups.
            /// </summary>
            public static TriggerRule FromXML(XElement triggerRuleElement)
            {
                TriggerRule retVal = null;

                // A missing rule-type attribute throws here, outside any try block, so the error
                // reaches the caller.
                switch ((RuleTypes)Enum.Parse(typeof(RuleTypes), triggerRuleElement.Attribute("rule-type").Value))
                {
                    case RuleTypes.RuleGroup: retVal = new TriggerRuleGroup(triggerRuleElement); break;
                    case RuleTypes.GIS: retVal = new TriggerRuleGIS(triggerRuleElement); break;
                    case RuleTypes.SensorValue: retVal = new TriggerRuleSensor(triggerRuleElement); break;
                    case RuleTypes.MetaItem: retVal = new TriggerRuleMetaItem(triggerRuleElement); break;
                    default: retVal = new TriggerRule(triggerRuleElement); break;
                }

                return retVal;
            }
            #endregion
        }
        /// <summary>
        /// Combines child rules with AND (IsAll_Clause true) or OR (false); its children may
        /// themselves be groups, which gives nested conditions.
        /// </summary>
        public class TriggerRuleGroup : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties

            /// <summary>
            /// Getter-only override, so the type stays RuleGroup whatever the base loaders assign.
            /// </summary>
            public override RuleTypes RuleType { get => RuleTypes.RuleGroup; }
            /// <summary>
            /// Stored in XML as logic-operator "all" or "any".
            /// </summary>
            public bool IsAll_Clause { get; set; }
            /// <summary>
            /// Created empty by the parameterless constructor and replaced as a whole by both
            /// loaders.
            /// </summary>
            public List<TriggerRule> RulesInGroup { get; set; }

            #endregion

            #region Constructors

            public TriggerRuleGroup() : base() { RulesInGroup = new List<TriggerRule>(); }
            /// <summary>
            /// The base constructor reads id and time-limit first, then this class's LoadXml reads
            /// the operator and the child rules.
            /// </summary>
            public TriggerRuleGroup(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            /// <summary>
            /// The JSON "RulesInGroup" array is required; each entry goes through ParseJSON, so
            /// nested groups are built recursively.
            /// </summary>
            public TriggerRuleGroup(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
                IsAll_Clause = jsonToLoad["IsAll_Clause"].Value<bool>();
                RulesInGroup = jsonToLoad["RulesInGroup"].Select(curRule => TriggerRule.ParseJSON(curRule)).ToList();
            }

            #endregion

            #region Methods
            /// <summary>
            /// Follows LINQ's rules on an empty list: an "all" group with no children returns true
            /// and an "any" group returns false. Example: children evaluating [true, false] give
            /// false for "all" and true for "any".
            /// </summary>
            public override bool Evaluate(DateTime timestamp)
            {
                if (IsAll_Clause)
                    return RulesInGroup.All(curTR => curTR.Evaluate(timestamp));
                else
                    return RulesInGroup.Any(curTR => curTR.Evaluate(timestamp));
            }

            public new void LoadXml(XElement xmlToLoad)
            {
                // Case-insensitive: "ALL" and "All" both mean all, and any other text means any. A
                // missing logic-operator attribute throws, and this method has no try block.
                IsAll_Clause = (xmlToLoad.Attribute("logic-operator").Value.ToLower() == "all" ? true : false);
                RulesInGroup = new List<TriggerRule>();

                // Children are read only from the first RulesInGroup container; without one the
                // group stays empty, which validation later reports.
                XElement containerElement = xmlToLoad.Elements("RulesInGroup").FirstOrDefault();
                if (containerElement != null)
                {
                    _logger.Trace("Loading list of rules inside rule group item");

                    foreach (XElement curRuleElement in containerElement.Elements("Rule"))
                    {
                        _logger.Trace("Adding rule - {0}", curRuleElement.Value);
                        // Each child is built through FromXML, so a child group loads its own
                        // children in turn.
                        RulesInGroup.Add(FromXML(curRuleElement));
                    }

                }

                _logger.Trace("Done loading auto trigger rule group item from XML");
            }

            /// <summary>
            /// Writes the shared attributes first, then the operator and a RulesInGroup container
            /// holding each child's own Rule element, which is the layout LoadXml reads back.
            /// </summary>
            public override XElement ToXML()
            {
                _logger.Trace("Serializing auto trigger rule group item {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                retElement.Add(
                    new XAttribute("logic-operator", IsAll_Clause ? "all" : "any"),
                    new XElement("RulesInGroup", RulesInGroup.Select(curRule => curRule.ToXML()).ToList()));
                _logger.Trace("Done serializing auto trigger rule group item {0}", ID.ToString());

                return retElement;
            }
            #endregion
        }
        /// <summary>
        /// Rule whose area is given as graphics text; Evaluate is not overridden, so it always
        /// reports false here.
        /// </summary>
        public class TriggerRuleGIS : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties
            public override RuleTypes RuleType { get => RuleTypes.GIS; }
            /// <summary>
            /// Held as raw text; validation treats whitespace-only text or the empty graphicsLayer
            /// text as having no shapes.
            /// </summary>
            public string Graphics { get; set; }
            #endregion

            #region Constructors

            public TriggerRuleGIS() : base() { }
            public TriggerRuleGIS(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            public TriggerRuleGIS(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
                // Takes the token's text form, trimmed.
                Graphics = jsonToLoad["Graphics"].ToString().Trim();
            }
            #endregion

            #region Methods
            /// <summary>
            /// Reads the CDATA written by ToXML; a missing Graphics element, or a first node that
            /// is not CDATA, gives a null and a NullReferenceException. The format attribute is
            /// written but not read back.
            /// </summary>
            public new void LoadXml(XElement xmlToLoad)
            {
                Graphics = (xmlToLoad.Element("Graphics").FirstNode as XCData).Value;

                _logger.Trace("Done loading auto trigger GIS rule from XML");
            }

            /// <summary>
            /// Appends the Graphics child after the shared attributes written by the base method.
            /// </summary>
            public override XElement ToXML()
            {
                _logger.Trace("Serializing GIS rule {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                // The format attribute is a fixed label written with every GIS rule.
                retElement.Add(
                    //Graphics is likely a geojson string, so wrap it in a CDATA tag so that it's not considered to cause schema issues with the XML
                    new XElement("Graphics", new XAttribute("format", "Esri - ArcGIS API for JavaScript"), new XCData(Graphics)));
                _logger.Trace("Done serializing auto trigger GIS rule item {0}", ID.ToString());

                return retElement;
            }

            #endregion
        }
        /// <summary>
        /// Rule that compares numeric observations of one data field with Limit using Operator, and
        /// passes once the comparison has held for at least TimeLimit seconds.
        /// </summary>
        public class TriggerRuleSensor : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties
            public override RuleTypes RuleType { get => RuleTypes.SensorValue; }
            /// <summary>
            /// Must match a key in the device configuration, and that entry must be a
            /// DataFieldDefinitionModel, or validation reports an error.
            /// </summary>
            public Guid DataFieldID { get; set; }
            /// <summary>
            /// One of "&lt;", "&lt;=", "=", "&gt;=" or "&gt;"; any other text makes every
            /// comparison false.
            /// </summary>
            public string Operator { get; set; }
            public double Limit { get; set; }
            #endregion

            #region Constructors

            public TriggerRuleSensor() : base() { }
            public TriggerRuleSensor(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            public TriggerRuleSensor(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
                DataFieldID = (string.IsNullOrWhiteSpace(jsonToLoad["DataFieldID"].Value<string>()) ? Guid.Empty : Guid.Parse(jsonToLoad["DataFieldID"].Value<string>()));
                Operator = jsonToLoad["Operator"].Value<string>();
                Limit = jsonToLoad["Limit"].Value<double>();
            }

            #endregion

            #region Methods

            /// <summary>
            /// Feeds one observation into the rule's timer. The first true comparison records the
            /// observation's time and later true ones keep it; a false comparison or non-numeric
            /// value resets it. Example with "&gt;" and Limit 3: values 5 at t=0 and 6 at t=10 keep
            /// the start at t=0, then 2 at t=20 resets it to -1.
            /// </summary>
            public void UpdateSensorValue(Observation obs)
            {
                // The parsed value is discarded here; evalNewSensorData parses the string again.
                if (!double.TryParse(obs.AsValueString, out double d))
                {
                    //If the incoming data isn't a float, don't evaluate it - just clear out the cached data and wait for the next incoming observation
                    _evalToTrueStartTime = -1;
                    return;
                }
                // Keeping the earliest start time, instead of moving it on each true reading, is
                // what lets Evaluate measure how long the condition has held without a break.
                if (evalNewSensorData(Operator, obs.AsValueString, Limit))
                {//If the last evaluation was false and this one is true, log the time to the field
                    if (_evalToTrueStartTime == -1)
                        _evalToTrueStartTime = obs.Timestamp.Ticks;
                }
                else
                    _evalToTrueStartTime = -1;
            }

            /// <summary>
            /// Static comparison shared by the update path; returns false for text that is not a
            /// number or an operator outside the five handled cases.
            /// </summary>
            private static bool evalNewSensorData(string mathOperator, string data, double limit)
            {
                if (!double.TryParse(data, out double dataToTest))
                    return false;

                // "=" is an exact double comparison, so 2.9999 does not equal a Limit of 3.
                switch (mathOperator)
                {
                    case "<": return dataToTest < limit;
                    case "<=": return dataToTest <= limit;
                    case "=": return dataToTest == limit;
                    case ">=": return dataToTest >= limit;
                    case ">": return dataToTest > limit;
                }
                return false;
            }

            /// <summary>
            /// Example: true since 10:00:00 with TimeLimit 30 gives 29 whole seconds at 10:00:29.9
            /// (the cast truncates), so false, and true from 10:00:30. Despite its name,
            /// ellapsedTicks holds seconds.
            /// </summary>
            public override bool Evaluate(DateTime timestamp)
            {
                if (_evalToTrueStartTime == -1) //If the rule has never evaluated true, short-circuit since we can just bail out now
                    return false;

                //Check and see if the last time the rule evaluated to true, and whether or not that time span is at least as great as the TimeLimit setting for the rule
                int ellapsedTicks = (int)((timestamp - new DateTime(_evalToTrueStartTime)).TotalSeconds);
                return ellapsedTicks >= TimeLimit;
            }

            /// <summary>
            /// source-id is optional and becomes Guid.Empty when absent; operator and limit are
            /// required and throw when missing or, for limit, not a number.
            /// </summary>
            public new void LoadXml(XElement xmlToLoad)
            {
                DataFieldID = (xmlToLoad.Attribute("source-id") != null ? Guid.Parse(xmlToLoad.Attribute("source-id").Value) : Guid.Empty);
                Operator = xmlToLoad.Attribute("operator").Value;
                // The limit is written and read in the invariant culture, so a file loads the same
                // whatever the machine's decimal separator.
                Limit = double.Parse(xmlToLoad.Attribute("limit").Value, CultureInfo.InvariantCulture);

                _logger.Trace("Done loading auto trigger sensor value rule from XML");
            }

            /// <summary>
            /// Appends source-id, operator and limit after the shared attributes; LoadXml reads the
            /// same three names.
            /// </summary>
            public override XElement ToXML()
            {
                _logger.Trace("Serializing sensor value rule {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                retElement.Add(
                    new XAttribute("source-id", DataFieldID.ToString()),
                    new XAttribute("operator", Operator),
                    new XAttribute("limit", Limit.ToString(CultureInfo.InvariantCulture))
                    );
                _logger.Trace("Done serializing auto trigger sensor value rule item {0}", ID.ToString());

                return retElement;
            }
            #endregion
        }
        /// <summary>
        /// Same comparison and timing logic as TriggerRuleSensor, but the target is a meta item
        /// identified by MetaItemID.
        /// </summary>
        public class TriggerRuleMetaItem : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties
            public override RuleTypes RuleType { get => RuleTypes.MetaItem; }
            public Guid MetaItemID { get; set; }
            public string Operator { get; set; }
            public double Limit { get; set; }
            #endregion

            #region Constructors

            public TriggerRuleMetaItem() : base() { }
            public TriggerRuleMetaItem(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            public TriggerRuleMetaItem(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
                MetaItemID = (string.IsNullOrWhiteSpace(jsonToLoad["MetaItemID"].Value<string>()) ? Guid.Empty : Guid.Parse(jsonToLoad["MetaItemID"].Value<string>()));
                Operator = jsonToLoad["Operator"].Value<string>();
                Limit = jsonToLoad["Limit"].Value<double>();
            }

            #endregion

            #region Methods

            /// <summary>
            /// Works like UpdateSensorValue: the start time is kept across consecutive true
            /// comparisons and reset to -1 by a false one or a non-numeric value.
            /// </summary>
            public void UpdateMetaItemValue(Observation obs)
            {
                if (!double.TryParse(obs.AsValueString, out double d))
                {
                    //If the incoming data isn't a float, don't evaluate it - just clear out the cached data and wait for the next incoming observation
                    _evalToTrueStartTime = -1;
                    return;
                }
                if (evalNewSensorData(Operator, obs.AsValueString, Limit))
                {//If the last evaluation was false and this one is true, log the time to the field
                    if (_evalToTrueStartTime == -1)
                        _evalToTrueStartTime = obs.Timestamp.Ticks;
                }
                else
                    _evalToTrueStartTime = -1;
            }

            /// <summary>
            /// Same five operators as the sensor rule; anything else, or non-numeric data, gives
            /// false.
            /// </summary>
            private static bool evalNewSensorData(string mathOperator, string data, double limit)
            {
                if (!double.TryParse(data, out double dataToTest))
                    return false;

                switch (mathOperator)
                {
                    case "<": return dataToTest < limit;
                    case "<=": return dataToTest <= limit;
                    case "=": return dataToTest == limit;
                    case ">=": return dataToTest >= limit;
                    case ">": return dataToTest > limit;
                }
                return false;
            }

            /// <summary>
            /// Example: a start 45 seconds before timestamp with TimeLimit 60 gives 45, so false;
            /// at 60 seconds it gives true.
            /// </summary>
            public override bool Evaluate(DateTime timestamp)
            {
                if (_evalToTrueStartTime == -1) //If the rule has never evaluated true, short-circuit since we can just bail out now
                    return false;

                //Check and see if the last time the rule evaluated to true, and whether or not that time span is at least as great as the TimeLimit setting for the rule
                int ellapsedTicks = (int)((timestamp - new DateTime(_evalToTrueStartTime)).TotalSeconds);
                return ellapsedTicks >= TimeLimit;
            }

            /// <summary>
            /// Written source-id is read into MetaItemID, with Guid.Empty when the attribute is
            /// absent.
            /// </summary>
            public new void LoadXml(XElement xmlToLoad)
            {
                MetaItemID = (xmlToLoad.Attribute("source-id") != null ? Guid.Parse(xmlToLoad.Attribute("source-id").Value) : Guid.Empty);
                Operator = xmlToLoad.Attribute("operator").Value;
                Limit = double.Parse(xmlToLoad.Attribute("limit").Value, CultureInfo.InvariantCulture);

                _logger.Trace("Done loading auto trigger metaitem value rule from XML");
            }

            /// <summary>
            /// Written with the same attribute names as the sensor rule; the rule-type attribute
            /// from the base method tells the two apart on load.
            /// </summary>
            public override XElement ToXML()
            {
                _logger.Trace("Serializing metaitem value rule {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                retElement.Add(
                    new XAttribute("source-id", MetaItemID.ToString()),
                    new XAttribute("operator", Operator),
                    new XAttribute("limit", Limit.ToString(CultureInfo.InvariantCulture))
                    );
                _logger.Trace("Done serializing auto trigger metaitem value rule item {0}", ID.ToString());

                return retElement;
            }
            #endregion
        }
        /// <summary>
        /// Rule type that marks a trigger firing when the event starts; it carries no data of its
        /// own and Evaluate always reports false.
        /// </summary>
        public class TriggerRuleEventStart : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties
            /// <summary>
            /// Getter-only override, so the type stays EventStart whatever the base loaders assign.
            /// </summary>
            public override RuleTypes RuleType { get => RuleTypes.EventStart; }
            #endregion

            #region Constructors

            public TriggerRuleEventStart() : base() { }
            public TriggerRuleEventStart(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            public TriggerRuleEventStart(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
            }

            #endregion

            #region Methods
            public override bool Evaluate(DateTime timestamp)
            {
                return false;
            }

            /// <summary>
            /// Hides the base LoadXml; the base constructor has already read the shared attributes,
            /// and there is nothing more to read.
            /// </summary>
            public new void LoadXml(XElement xmlToLoad)
            {
                _logger.Trace("Done loading auto trigger Event Start rule from XML");
            }

            /// <summary>
            /// Output is just the shared Rule element from the base method.
            /// </summary>
            public override XElement ToXML()
            {
                _logger.Trace("Serializing Event Start rule {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                _logger.Trace("Done serializing auto trigger Event Start rule item {0}", ID.ToString());

                return retElement;
            }
            #endregion
        }
        /// <summary>
        /// Rule type that marks a trigger firing when the event stops; like the start rule it adds
        /// no data and always evaluates to false.
        /// </summary>
        public class TriggerRuleEventStop : TriggerRule
        {
            #region Fields

            #endregion

            #region Properties
            public override RuleTypes RuleType { get => RuleTypes.EventStop; }
            #endregion

            #region Constructors

            public TriggerRuleEventStop() : base() { }
            public TriggerRuleEventStop(XElement xmlToLoad) : base(xmlToLoad)
            {
                LoadXml(xmlToLoad);
            }
            public TriggerRuleEventStop(Newtonsoft.Json.Linq.JToken jsonToLoad) : base(jsonToLoad)
            {
            }

            #endregion

            #region Methods
            public override bool Evaluate(DateTime timestamp)
            {
                return false;
            }

            public new void LoadXml(XElement xmlToLoad)
            {
                _logger.Trace("Done loading auto trigger Event Stop rule from XML");
            }

            public override XElement ToXML()
            {
                _logger.Trace("Serializing Event Stop rule {0} to XML", ID.ToString());
                XElement retElement = base.ToXML();

                _logger.Trace("Done serializing auto trigger Event Stop rule item {0}", ID.ToString());

                return retElement;
            }
            #endregion
        }
        #endregion


        #region XmlSerialization
        /// <summary>
        /// The element name is "Condition" and the rules sit under a TriggerRules container, which
        /// LoadXml reads back.
        /// </summary>
        protected override XElement ToXML()
        {
            _logger.Trace("Serializing Automatic Trigger {0} to XML", ID.ToString());

            var retXML = new XElement("Condition", //Note that IFTTT conditions are just an older/antiquated name for Triggers.  They are translated both on load from XML and serialization to XML
                            genTriggerElements(),
                            genBaseAttributes(),
                            new XAttribute("is-start-stop", IsStartStopTrigger.ToString()),
                            new XElement("TriggerRules", TriggerRules.Select(curRule => curRule.ToXML())));

            _logger.Trace("Done serializing Automatic Trigger {0}", ID.ToString());

            return retXML;
        }

        /// <summary>
        /// TriggerRules is read first so that setting IsStartStopTrigger afterwards prunes and
        /// picks the icon from the loaded rules. A missing TriggerRules element throws.
        /// </summary>
        public void LoadXml(XElement xmlToLoad)
        {
            TriggerRules = xmlToLoad.Element("TriggerRules")
                .Elements("Rule")
                .Select(curRule => TriggerRule.FromXML(curRule))
                .ToList();

            // bool.ToString writes "True" or "False", which Convert.ToBoolean reads back without
            // regard to case.
            if (xmlToLoad.Attribute("is-start-stop") != null) //IsStartStopTrigger isn't defined in the old file format, so don't try to read it if it's not present (could be the case when we process old event templates)
            IsStartStopTrigger = Convert.ToBoolean(xmlToLoad.Attribute("is-start-stop").Value);

            _logger.Trace("Done loading Automatic Trigger from XML");
        }

        #endregion
        #region Methods
        /// <summary>
        /// The missing-actions error is added to _errors before the base check runs.
        /// </summary>
        public override List<EventTemplateValidationError> Validate()
        {
            //A trigger is only allowed to have 0 actions attached to it when it is a start/stop unit
            if (IsStartStopTrigger == false && TriggeredActions.Count() <= 0)
            {
                _errors.Add(new EventTemplateValidationError(this, "TriggeredActions", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} is not associated with any action sequence.", Resolutions = new[] { "Select at least 1 action sequence to start via this trigger" } });
            }

            return base.Validate();
        }
        /// <summary>
        /// The result of the base check is not used directly; the method returns the shared _errors
        /// list after adding its own findings.
        /// </summary>
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            base.ValidateEventItem(container);

            // Only a start/stop trigger whose first rule is EventStop is checked for sequences
            // that stop the event again.
            if (IsStartStopTrigger && TriggerRules.FirstOrDefault()?.RuleType == TriggerRule.RuleTypes.EventStop)
            {   //If we're defined as a Stop Event trigger, the event is already being stopped, so warn about any of our TriggeredActions that call the "Stop Event" action again.
                foreach (var curSeqID in TriggeredActions)
                {
                    // Single throws if the template has no Actions category or more than one; each
                    // triggered sequence is found by ID and all its actions are searched for a
                    // StopEvent action.
                    bool hasStopEventModifier = container.ViewModel.Categories //Get categories of the event override
                        .Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions) //Single is used because there can only be a single category for the ElementCategory inside the control
                        .Items.Where(curActionList => curActionList.ID == curSeqID.Item) //There can only be a single matching child since names for the items must be unique between themselves and subcategories, but we need to drop down to the level of the sequence view model
                        .SelectMany(curActionList => ((curActionList as ActionItemViewModel).Actions), (curActionList, curAction) => new { curActionList, curAction })
                        .Where(c => c.curAction.TypeOfAction == ActionItemViewModel.ActionVM.AutomationActionType.StopEvent)
                        .Select(c => c.curAction)
                        .Any();

                    if (hasStopEventModifier)
                        _errors.Add(new EventTemplateValidationError(this, "TriggeredActions", CALLAREL.Validation.ErrorLevel.Warning, null) { ErrorMessage = $"{DisplayNameForValidation} auto-trigger calls an action sequence which attempts to stop the event again.", Resolutions = new[] { "Subsequent calls will be ignored but review your logic and/or reorganize your actions to avoid this state" } });
                }
            }

            // Counts non-group rules at every depth. Example: [Group{GIS, Sensor}, MetaItem] gives
            // 3, while a lone empty group gives 0 plus an empty-group error.
            int ruleCount = 0;
            validateRule(container.DevCfg, TriggerRules, ref ruleCount, container);
            if (!IsStartStopTrigger && ruleCount == 0) //It's OK for a start/stop auto trigger to have no rules, but all others must have at least 1 rule.
                _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has no rules which would cause it to trigger.", Resolutions = new[] { "Add at least 1 rule which would cause this element to start it's selected actions" } });

            return _errors;
        }

        /// <summary>
        /// Walks the rule tree depth-first, adding errors to _errors and incrementing the shared
        /// counter for each GIS, sensor and meta-item rule; EventStart, EventStop and other types
        /// fall through the switch unchecked and uncounted.
        /// </summary>
        private void validateRule(DeviceConfigurationModel devCfg, List<TriggerRule> triggerRules, ref int nonRuleGroupCount, EventTemplate container)
        {
            foreach (var curRule in triggerRules)
            {
                switch (curRule.RuleType)
                {
                    case TriggerRule.RuleTypes.GIS:
                        var curGISRule = curRule as TriggerRuleGIS;
                        // The second test matches the text of an empty graphicsLayer array,
                        // formatted with newlines and two-space indenting.
                        if (string.IsNullOrWhiteSpace(curGISRule.Graphics) || curGISRule.Graphics == "{\n  \"graphicsLayer\": []\n}")
                            _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has an empty GIS trigger with no shapes or points defined.", Resolutions = new[] { "Add points and/or boundaries to the rule", "Delete the GIS rule" } });
                        // Counted even when it is reported as empty, so the rule still satisfies
                        // the at-least-one-rule check.
                        nonRuleGroupCount++;
                        break;

                    case TriggerRule.RuleTypes.RuleGroup:
                        var curRuleGroup = curRule as TriggerRuleGroup;
                        // An empty group is reported but not counted; a non-empty group recurses
                        // with the same counter.
                        if (curRuleGroup.RulesInGroup.Count() == 0)
                            _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has an empty rule group.", Resolutions = new[] { "Add at least 1 rule to the group", "Delete the rule group" } });
                        else
                            validateRule(devCfg, curRuleGroup.RulesInGroup, ref nonRuleGroupCount, container);
                        break;

                    case TriggerRule.RuleTypes.SensorValue:
                        var curSensorRule = curRule as TriggerRuleSensor;
                        // Both the missing-target and wrong-type cases still count the rule below.
                        if (!devCfg.ConfigModels.ContainsKey(curSensorRule.DataFieldID))
                            _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has an sensor rule which points to a sensor which no longer exists.", Resolutions = new[] { "Change the target sensor this rule is using", "Delete the sensor rule" } });
                        else
                        {
                            if (!(devCfg.ConfigModels[curSensorRule.DataFieldID] is CALLAREL.CFEModel.Models.DataFieldDefinitionModel))
                                _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has an sensor rule which does not point to a data field.", Resolutions = new[] { "Change the target to a data field / sensor for this rule", "Delete the sensor rule" } });
                        }
                        nonRuleGroupCount++;
                        break;

                    case TriggerRule.RuleTypes.MetaItem:
                        var curMetaItemTR = curRule as TriggerRuleMetaItem;
                        // Only the top-level Items of the MetaItems category are searched, by ID;
                        // Single throws if that category is missing or appears twice.
                        bool metaItemWasFound = false;

                        //Search the MetaItems category for the item we care about.
                        metaItemWasFound = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.Any(curMI => curMI.ID == curMetaItemTR.MetaItemID);

                        if (!metaItemWasFound)
                            _errors.Add(new EventTemplateValidationError(this, "TriggerRules", CALLAREL.Validation.ErrorLevel.Error, null) { ErrorMessage = $"{DisplayNameForValidation} has a MetaItem rule which does not point to a valid item.", Resolutions = new[] { "Change the target to an existing MetaItem for this rule", "Delete the sensor rule" } });
                        nonRuleGroupCount++;
                        break;
                }
            }
        }
        #endregion


    }
}
