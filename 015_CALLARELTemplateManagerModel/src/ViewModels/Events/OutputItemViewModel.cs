/*
 * Models an event-template output element that logs a chosen set of sensors and meta items, either
 * as a snapshot or continuously at an interval. It can be built empty with defaults, from a JSON
 * token, or from an XML element through LoadXml. ToXML writes the mode, the interval in ticks and
 * both option lists back into an Output element, in the layout LoadXml reads. Validate flags an
 * output that logs nothing. ValidateEventItem checks the output against its containing template:
 * summary meta item references, action lists that target it, stop actions for continuous mode, and
 * sensors the device configuration does not know. Both validators add to the shared _errors list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.Common.Enums;
using CALLAREL.Parsing;
using System.Xml.Linq;
using CALLAREL.CFEModel;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using CALLAREL.Validation;
using Newtonsoft.Json.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    /// <summary>
    ///Output - represents a trigger vs. an action item ...
    ///when triggered it will process the items in this object (sensors/metaitems, etc...)
    ///Stored as JSON
    ///Also converted to a custom format in CFE XML when sent to the CFE
    /// </summary>
    public class OutputItemViewModel : ElementItemBaseViewModel
    {
        public override string FontAwesomeIcon
        {
            get
            {
                // The icon follows the mode: snapshot outputs get the hand icon and continuous
                // outputs get the arrow.
                if (  IsSnapshot )
                    return "fa fa-hand-o-up";
                else
                    return "fa fa-long-arrow-right";
            }
        }

        /// <summary>
        /// True if the output represents a snapshot,
        /// False if the output represents a continuous mode output
        /// </summary>
        public bool     IsSnapshot { get; set; }

        /// <summary>
        /// IsContinuous holds no state of its own; reading or writing it goes through IsSnapshot,
        /// so the two can never disagree.
        /// </summary>
        public bool     IsContinuous
        {
            get { return !IsSnapshot; }
            set { IsSnapshot = !value;  }
        }

        /// <summary>
        /// In XML this is stored as ticks; from JSON only the Days, Hours, Minutes and Seconds
        /// parts are read, so any sub-second part is lost on that path.
        /// </summary>
        public TimeSpan Interval { get; set; }

        public List<SelectionOption<Guid>> MetaItemsToLog { get; set; }

        public List<SelectionOption<Guid>> SensorsToLog { get; set; }

        /// <summary>
        /// IsSnapshot keeps its default of false, so a new output starts in continuous mode with a
        /// 30 second interval and empty log lists.
        /// </summary>
        public OutputItemViewModel()
        {
            UIAttributes            = new UIInfo() { IsCustomizable = false };
            NamePosition            = LabelAlignment.Hidden;
            ShowLabelPosition       = false;
            Interval                = TimeSpan.FromSeconds(30.0);                       //reasonable default
            MetaItemsToLog          = new List<SelectionOption<Guid>>();
            SensorsToLog            = new List<SelectionOption<Guid>>();
        }

        /// <summary>
        /// The base constructor runs first, then LoadXml fills mode, interval and lists, and the
        /// fixed UI settings are applied last.
        /// </summary>
        public OutputItemViewModel(XElement xmlToLoad) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);
            UIAttributes            = new UIInfo() { IsCustomizable = false };
            NamePosition            = LabelAlignment.Hidden;
            ShowLabelPosition       = false;
        }

        public OutputItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            UIAttributes            = new UIInfo() { IsCustomizable = false };
            NamePosition            = LabelAlignment.Hidden;
            ShowLabelPosition       = false;
            // Unlike the interval parts below, this key is read with no empty check, so the JSON
            // must always carry it.
            IsSnapshot              = jsonToLoad["IsSnapshot"].Value<bool>();
            // Each part that IsNullOrEmpty reports as empty counts as 0; for example Hours 1 and
            // Seconds 30 with the others absent give 01:00:30.
            Interval                = new TimeSpan((jsonToLoad[ "Interval" ][ "Days" ].IsNullOrEmpty() ? 0 : jsonToLoad["Interval"]["Days"].Value<int>()),
                                        (jsonToLoad["Interval"]["Hours"].IsNullOrEmpty() ? 0 : jsonToLoad["Interval"]["Hours"].Value<int>()),
                                        (jsonToLoad["Interval"]["Minutes"].IsNullOrEmpty() ? 0 : jsonToLoad["Interval"]["Minutes"].Value<int>()),
                                        (jsonToLoad["Interval"]["Seconds"].IsNullOrEmpty() ? 0 : jsonToLoad["Interval"]["Seconds"].Value<int>()));
           
            // A blank or whitespace Item becomes Guid.Empty instead of failing, but any other text
            // must be a valid Guid or Guid.Parse throws a FormatException.
            MetaItemsToLog          = jsonToLoad["MetaItemsToLog"].Select(curOption => new SelectionOption<Guid>()
                                        {
                                            DisplayOrder    = curOption["DisplayOrder"].Value<int>(),
                                            Item            = String.IsNullOrWhiteSpace(curOption["Item"].Value<string>()) ? Guid.Empty : Guid.Parse(curOption["Item"].Value<string>())
                                        }).ToList();

            // Sensors are read with the same rules as the meta items above, including Guid.Empty
            // for a blank Item.
            SensorsToLog            = jsonToLoad["SensorsToLog"].Select(curOption => new SelectionOption<Guid>()
                                        {
                                            DisplayOrder    = curOption["DisplayOrder"].Value<int>(),
                                            Item            = String.IsNullOrWhiteSpace(curOption["Item"].Value<string>()) ? Guid.Empty : Guid.Parse(curOption["Item"].Value<string>())
                                        }).ToList();

            _logger.Trace("Done loading output item from JSON");
        }

        public void LoadXml(XElement xmlToLoad)
        {
            // The comparison is exact and case-sensitive; any other mode value, such as "Snapshot"
            // or "continuous", loads as continuous.
            IsSnapshot                      = xmlToLoad.Attribute("mode").Value == "snapshot";
            // The attribute holds raw ticks, so the 30 second default is written and read as
            // 300000000.
            Interval                        = TimeSpan.FromTicks(Convert.ToInt64(xmlToLoad.Attribute("interval").Value));

            // The lists are replaced rather than appended to, so calling LoadXml again does not
            // duplicate options.
            MetaItemsToLog                  = new List<SelectionOption<Guid>>();
            SensorsToLog                    = new List<SelectionOption<Guid>>();

            // Descendants searches the whole subtree, which finds the MetaItems element that ToXML
            // nests under DataToLog; only the first match is used.
            XElement miToLog                = xmlToLoad.Descendants("MetaItems").FirstOrDefault();
            if(miToLog != null)
            {
                _logger.Trace("Loading list of meta item elements to log for output");
                // Options are added in ascending display-order. A missing display-order attribute
                // makes the int cast throw, and unlike the JSON path an empty value fails
                // Guid.Parse.
                foreach( XElement curMI in miToLog.Descendants("Option").OrderBy( mi => (int) mi.Attribute("display-order")))
                {
                    _logger.Trace("Adding option - {0}", curMI.Value);
                    MetaItemsToLog.Add(new SelectionOption<Guid>()  { DisplayOrder = (int) curMI.Attribute("display-order"), Item = Guid.Parse( curMI.Value ) });
                }
            }

            // Sensors load by the same steps as meta items: first match only, sorted by
            // display-order, and each value parsed as a Guid.
            XElement sensorsToLog           = xmlToLoad.Descendants("Sensors").FirstOrDefault();
            if(sensorsToLog != null)
            {
                _logger.Trace("Loading list of sensor elements to log for output");

                foreach(XElement curSensor in sensorsToLog.Descendants("Option").OrderBy( mi => (int) mi.Attribute("display-order")))
                {
                    _logger.Trace("Adding option - {0}", curSensor.Value);
                    SensorsToLog.Add(new SelectionOption<Guid>()    { DisplayOrder = (int) curSensor.Attribute("display-order"), Item = Guid.Parse(curSensor.Value) });
                }
            }

            _logger.Trace("Done loading output item from XML");
        }   //LoadXml

        protected override XElement  ToXML()
        {
            _logger.Trace(  "Serializing output item {0} to XML", this.ID.ToString());

            // The resulting layout is Output with the base attributes plus mode and interval, then
            // DataToLog holding MetaItems and Sensors, each with Option children that carry
            // display-order and the Guid as text.
            XElement xml                      = new XElement( "Output",
                                                    genBaseAttributes(),
                                                    new XAttribute( "mode", this.IsSnapshot ? "snapshot" : "continuous"),
                                                    new XAttribute( "interval", this.Interval.Ticks.ToString()),
                                                    new XElement("DataToLog",
                                                        new XElement("MetaItems",  MetaItemsToLog.Select(curOption => new XElement("Option", new XAttribute("display-order", curOption.DisplayOrder.ToString()), curOption.Item.ToString()) ).ToList()),
                                                        new XElement("Sensors", SensorsToLog.Select(curOption => new XElement("Option", new XAttribute("display-order", curOption.DisplayOrder.ToString()), curOption.Item.ToString()) ).ToList()))
                                                );
            
            _logger.Trace(  "Done serializing output item {0}", this.ID.ToString());
            return xml;
        }

        public override string ToString()
        {
            // The label depends only on the mode and is identical for every output of that mode.
            return String.Format("Output - {0} mode", this.IsSnapshot ? "Discrete / Snapshot" : "Continuous");
        }

        /// <summary>
        /// The empty-data error goes into the shared _errors list before base.Validate runs, and
        /// the result is whatever base.Validate returns.
        /// </summary>
        public override List<EventTemplateValidationError> Validate()
        {
            if( this.SensorsToLog.Count() == 0 && this.MetaItemsToLog.Count() == 0 )
            {
                _errors.Add(new EventTemplateValidationError(this)
                {
                    ErrorMessage    = String.Format("{0} is not logging any data.", DisplayNameForValidation),
                    Resolutions     = new string[]    {  "Select some sensors and/or meta items to write to this output"  },
                    FriendlyName    = "SensorsToLog / MetaItemsToLog"
                });
            }
            return base.Validate();
        }

        /// <summary>
        /// Perform Validation of this element (logic only) - 
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // The list returned by the base call is ignored; this method returns _errors at the
            // end instead.
            base.ValidateEventItem( container );

            // Single throws unless the view model has exactly one MetaItems category; the same
            // holds for the Actions category further down.
            var allMetaItems            = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.ToList();
            var allSummaryMIs           = allMetaItems.Where(curMI => curMI is SummaryMetaItemViewModel).ToList();

            //SUMMARY META ITEM CHECK

            //check to make sure we aren't referencing a summary metaitem
            var outputsWithSummaryMIs   = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems)
                                            .Items
                                            .Where(curMI => curMI is SummaryMetaItemViewModel && MetaItemsToLog.Any(curMITL => curMITL.Item == curMI.ID))
                                            .Select(curMI => new EventTemplateValidationError(this, "MetaItemsToLog", ErrorLevel.Warning)
                                            {
                                                ErrorMessage    = string.Format( "{0} is referencing a Summary MetaItem ({1}).", DisplayNameForValidation, curMI.Name ),
                                                Resolutions     = new string[] { "Be aware Summary Meta Items will not have valid values until end of the event." }
                                            }).ToList();
            // Each summary meta item that MetaItemsToLog references adds one warning, so two such
            // references give two warnings.
            if(outputsWithSummaryMIs.Count() > 0)   _errors.AddRange(outputsWithSummaryMIs);

            //LOGIC CHECK - if a snapshot or continuous, make sure that it is included in at least 1 actionlist
            //needs to happen here becuase action lists can reference this output

            var actionsThatInclude              = container.ViewModel.Categories.Single(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Actions)
                                                    .Items.SelectMany(curActionList => (curActionList as ActionItemViewModel).Actions, (curActionList, curAction) => new { curActionList, curAction })
                                                    .Where(c => c.curAction.TypeOfAction == TemplateManagerModel.ViewModels.Events.ActionItemViewModel.ActionVM.AutomationActionType.Output
                                                        && c.curAction.TargetIDs.Any(curAT => curAT.ID == this.ID)).Select(c => c.curAction)
                                                        .ToList();
                                                    
            //will always check
            if( actionsThatInclude.Count() == 0 )
            {
                // This error is raised in both modes when no Output-type action in any action list
                // has this output's ID among its targets.
                _errors.Add(new EventTemplateValidationError(this)
                {
                    ErrorMessage    = string.Format( "{0} is not included in any action sequence and thus will not be {1}.", DisplayNameForValidation, IsSnapshot ? "updated" : "started/stopped"),
                    Resolutions     = new string[] { string.Format("Be sure to have at least 1 action {0} this Output", IsSnapshot ? "updating" : "starting" ) },
                    FriendlyName    = "Output"
                });
            }

            //this one will only check if a continuous output
            if( this.IsContinuous )
            {
                // This looks only at the actions found above; if none of them has a target with
                // IsStop set, a warning is raised rather than an error.
                if(!actionsThatInclude.Any(curAction => curAction.TargetIDs.Any(curTarget => curTarget.IsStop)) )   //if no stop targets ...
                {
                     _errors.Add(new EventTemplateValidationError(this, null, ErrorLevel.Warning)
                    {
                        ErrorMessage    = string.Format( "{0} is not included in any action sequence with a 'STOP' and thus will not be stopped until end of event.", DisplayNameForValidation),
                        Resolutions     = new string[] { "Be sure to have at least 1 'STOP' action for this Output (explicit stop)",
                                                               "If you want it to run till the end of the event add a 'Stop' action to the 'When Event Stops' Auto Trigger" },
                        FriendlyName    = "Output"
                    });
                }
            }


            foreach(SelectionOption<Guid> curOption in SensorsToLog)
            {
                // A sensor passes if its Guid is a key in DevCfg.ConfigModels or the template
                // reports it as a reference source; each failing sensor adds its own error.
                if(!container.DevCfg.ConfigModels.ContainsKey(curOption.Item) && !container.IsReferenceSource(curOption.Item))
                {
                      _errors.Add(new EventTemplateValidationError(this, "SensorsToLog")
                    {
                        ErrorMessage    = string.Format("{0} has an invalid sensor source specified (no longer exists).", DisplayNameForValidation),
                        Resolutions     = new string[] {
                                            "Save and refresh the page to get the latest sensor configuration",
                                            "Remove the unknown sensors from the output"
                        }                        
                    });
                }
            }
            // The result holds every error gathered in _errors, including those added here and any
            // added earlier by other calls.
            return _errors;
        }
    }
}
