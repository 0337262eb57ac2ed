/*
 * Holds one summary item of an event template: a calculation type, a kind of source, up to four
 * source IDs and an output ID. It is filled either from an XML element, which also resolves source
 * names against the current device configuration, or from a JSON token, and it writes itself back
 * to XML with the same attribute names LoadXml reads. Validate only checks that enough sources are
 * set for the calculation type. ValidateEventItem checks the item against its containing
 * EventTemplate: output membership, DateTime sources for time spans, numeric and polar sources,
 * latitude/longitude pairing for distances, and that paired feeds come from one device. Both
 * methods add their findings to the inherited _errors list.
 */
using Newtonsoft.Json.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.TemplateManagerModel.ViewModels.Events
{
    /// <summary>
    /// Source1 to Source4 are filled in order: single-value calculations use only Source1,
    /// TimeDuration and TracklineLength use Source1 and Source2, and Rhumbline uses all four as two
    /// latitude/longitude pairs.
    /// </summary>
    public class SummaryMetaItemViewModel : MetaItemViewModel
    {
        public override string FontAwesomeIcon { get { return "fa fa-flag-checkered"; } }

        public override MetaItemType ItemType { get { return MetaItemType.Summary; } }

        /// <summary>
        /// Chooses both how many sources Validate demands and which checks ValidateEventItem runs;
        /// stored in XML and JSON by enum name.
        /// </summary>
        public SummaryMetaItemType CalcType { get; set; }
        /// <summary>
        /// Selects how ValidateEventItem looks up the source IDs: as meta items of the template, as
        /// datafields logged by the output named by OutputID, or as datafield IDs in the device
        /// configuration.
        /// </summary>
        public SummaryMetaItemSource SourceType { get; set; }
        /// <summary>
        /// Guid.Empty in ID means the slot is not set; every check in this class treats an empty ID
        /// the same as a null slot.
        /// </summary>
        public DTObj<Guid> Source1 { get; set; }
        public DTObj<Guid> Source2 { get; set; }
        public DTObj<Guid> Source3 { get; set; }
        public DTObj<Guid> Source4 { get; set; }
        /// <summary>
        /// Only consulted when SourceType is Output; it must match the ID of an item in the
        /// template's Outputs category.
        /// </summary>
        public Guid OutputID { get; set; }
        public int SampleRate { get; set; }

        /// <summary>
        /// The four slots are created empty so that Validate and ToXML can read their IDs straight
        /// away; CalcType and SourceType start at their zero values, TimeDuration and MetaItem, and
        /// OutputID is Guid.Empty.
        /// </summary>
        public SummaryMetaItemViewModel() : base()
        {
            Source1 = new DTObj<Guid>();
            Source2 = new DTObj<Guid>();
            Source3 = new DTObj<Guid>();
            Source4 = new DTObj<Guid>();
        }

        /// <summary>
        /// LoadXml runs after the base constructor, then each non-empty source ID is looked up in
        /// the current device configuration to fill its Name. An ID that is not there, or a null
        /// current configuration, is logged as an error and the slot keeps its ID with no name
        /// taken from the configuration, so loading carries on. The configuration is only read when
        /// at least one source ID is non-empty.
        /// </summary>
        public SummaryMetaItemViewModel(XElement xmlToLoad, IDeviceConfigurationRepository configuration) : base(xmlToLoad)
        {
            LoadXml(xmlToLoad);

            // The four blocks below repeat the same lookup for each slot; a change to one should
            // be made to all four.
            if (Source1.ID != Guid.Empty)
            {
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source1.ID))
                    Source1.Name = configuration.CurrentDeviceConfiguration.ConfigModels[Source1.ID].Name;
                else
                    _logger.Error("Invalid source1 ID ({0}) found for SummaryMetaItem {1} ({2}).", Source1.ID, this.Name, this.ID);
            }
            if (Source2.ID != Guid.Empty)
            {
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source2.ID))
                    Source2.Name = configuration.CurrentDeviceConfiguration.ConfigModels[Source2.ID].Name;
                else
                    _logger.Error("Invalid Source2 ID ({0}) found for SummaryMetaItem {1} ({2}).", Source2.ID, this.Name, this.ID);
            }
            if (Source3.ID != Guid.Empty)
            {
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source3.ID))
                    Source3.Name = configuration.CurrentDeviceConfiguration.ConfigModels[Source3.ID].Name;
                else
                    _logger.Error("Invalid Source3 ID ({0}) found for SummaryMetaItem {1} ({2}).", Source3.ID, this.Name, this.ID);
            }
            if (Source4.ID != Guid.Empty)
            {
                if (configuration.CurrentDeviceConfiguration != null && configuration.CurrentDeviceConfiguration.ConfigModels.ContainsKey(Source4.ID))
                    Source4.Name = configuration.CurrentDeviceConfiguration.ConfigModels[Source4.ID].Name;
                else
                    _logger.Error("Invalid Source4 ID ({0}) found for SummaryMetaItem {1} ({2}).", Source4.ID, this.Name, this.ID);
            }
        }

        /// <summary>
        /// Reads CalcType and SourceType by enum name, so the JSON must carry names such as
        /// "Rhumbline", not numbers, and an unknown name makes Enum.Parse throw. The keys CalcType,
        /// SourceType, Source1 to Source4 with an ID, and OutputID are all expected to be present.
        /// Unlike the XML constructor, source names are not looked up here.
        /// </summary>
        public SummaryMetaItemViewModel(JToken jsonToLoad) : base(jsonToLoad)
        {
            CalcType = (SummaryMetaItemType)Enum.Parse(typeof(SummaryMetaItemType), jsonToLoad["CalcType"].Value<string>());
            SourceType = (SummaryMetaItemSource)Enum.Parse(typeof(SummaryMetaItemSource), jsonToLoad["SourceType"].Value<string>());
            // A blank or whitespace ID string is turned into Guid.Empty instead of being parsed,
            // so an unset slot in the JSON round-trips as an unset slot; any other text must be a
            // valid GUID or Guid.Parse throws.
            string strSource1 = jsonToLoad["Source1"]["ID"].Value<string>();
            Source1 = new DTObj<Guid>()
            {
                ID = string.IsNullOrWhiteSpace(strSource1) ? Guid.Empty : Guid.Parse(strSource1),

            };
            string strSource2 = jsonToLoad["Source2"]["ID"].Value<string>();
            Source2 = new DTObj<Guid>()
            {
                ID = string.IsNullOrWhiteSpace(strSource2) ? Guid.Empty : Guid.Parse(strSource2),

            };
            string strSource3 = jsonToLoad["Source3"]["ID"].Value<string>();
            Source3 = new DTObj<Guid>()
            {
                ID = string.IsNullOrWhiteSpace(strSource3) ? Guid.Empty : Guid.Parse(strSource3),

            };
            string strSource4 = jsonToLoad["Source4"]["ID"].Value<string>();
            Source4 = new DTObj<Guid>()
            {
                ID = string.IsNullOrWhiteSpace(strSource4) ? Guid.Empty : Guid.Parse(strSource4),

            };
            // Follows the same rule as the sources: blank gives Guid.Empty, anything else is
            // parsed.
            string strOutputID = jsonToLoad["OutputID"].Value<string>();
            OutputID = string.IsNullOrWhiteSpace(strOutputID) ? Guid.Empty : Guid.Parse(strOutputID);

            _logger.Trace("Done loading summary meta item from JSON");
        }

        /// <summary>
        /// The attributes data-type, source-type, source-id1, source-id2 and output-id must all be
        /// present and parseable; a missing one leaves Attribute returning null and the load
        /// throws. source-id3 and source-id4 may be absent, which gives Guid.Empty. Every slot is
        /// replaced by a new object, so any names set earlier are dropped.
        /// </summary>
        public void LoadXml(XElement xmlToLoad)
        {
            // The enum names written by ToXML are read back here, so renaming an enum member
            // breaks templates already saved.
            CalcType = (SummaryMetaItemType)Enum.Parse(typeof(SummaryMetaItemType), xmlToLoad.Attribute("data-type").Value);
            SourceType = (SummaryMetaItemSource)Enum.Parse(typeof(SummaryMetaItemSource), xmlToLoad.Attribute("source-type").Value);
            Source1 = new DTObj<Guid>()
            {
                ID = Guid.Parse(xmlToLoad.Attribute("source-id1").Value),
            };
            Source2 = new DTObj<Guid>()
            {
                ID = Guid.Parse(xmlToLoad.Attribute("source-id2").Value),
            };
            // A null check comes before parsing because only Rhumbline needs the third and fourth
            // sources, so an element written without them still loads.
            Source3 = new DTObj<Guid>()
            {
                ID = xmlToLoad.Attribute("source-id3") != null ? Guid.Parse(xmlToLoad.Attribute("source-id3").Value) : Guid.Empty,
            };
            Source4 = new DTObj<Guid>()
            {
                ID = xmlToLoad.Attribute("source-id4") != null ? Guid.Parse(xmlToLoad.Attribute("source-id4").Value) : Guid.Empty,
            };
            // Unlike the JSON path, an empty output ID must still be stored as a parseable GUID;
            // ToXML writes Guid.Empty in that form, so its own output loads back.
            OutputID = Guid.Parse(xmlToLoad.Attribute("output-id").Value);

            _logger.Trace("Done loading summary meta item from XML");
        }

        /// <summary>
        /// Extends the base element with the attributes LoadXml reads. All four source IDs and the
        /// output ID are always written, empty ones included, so a saved item always carries
        /// source-id3 and source-id4.
        /// </summary>
        protected override XElement ToXML()
        {
            _logger.Trace("Serializing summary meta item {0} to XML", ID.ToString());

            // The base element comes first so the attributes below are added to it rather than
            // replacing what the base class writes.
            XElement retVal = base.ToXML();

            retVal.Add(new XAttribute("data-type", CalcType.ToString()),
                    new XAttribute("source-type", SourceType.ToString()),
                    new XAttribute("source-id1", Source1.ID.ToString()),
                    new XAttribute("source-id2", Source2.ID.ToString()),
                    new XAttribute("source-id3", Source3.ID.ToString()),
                    new XAttribute("source-id4", Source4.ID.ToString()),
                    new XAttribute("output-id", OutputID.ToString()));

            _logger.Trace("Done serializing sensor meta item {0}", ID.ToString());

            return retVal;
        }

        /// <summary>
        /// Checks only the source count needed by CalcType and reports at most one missing source
        /// per call, in slot order. For example, a Rhumbline with Source1 and Source2 set and both
        /// Source3 and Source4 empty gets a single error asking for the third source; once that is
        /// set, the next call asks for the fourth.
        /// </summary>
        public override List<EventTemplateValidationError> Validate()
        {
            // Every calculation type needs Source1; when it is missing none of the other slots are
            // checked.
            if (Source1 == null || Source1.ID == Guid.Empty)
            {
                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                {
                    ErrorMessage = string.Format("{0} is missing a source to use for the calculation", this.DisplayNameForValidation),
                    Resolutions = new string[] { "Select a source to use for this summary calculation" }
                });
            }
            else
            {
                // MinimumValue, MaximumValue, AverageValue and PolarAverage work on one source and
                // pass once Source1 is set.
                if (CalcType == SummaryMetaItemType.Rhumbline || CalcType == SummaryMetaItemType.TracklineLength ||
                    CalcType == SummaryMetaItemType.TimeDuration)
                {
                    if (Source2 == null || Source2.ID == Guid.Empty)
                    {
                        _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} requires more than 1 source to use for the calculation", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Select the second source to use for this summary calculation" }
                        });
                    }
                    else if (CalcType == SummaryMetaItemType.Rhumbline)
                    {
                        // Only Rhumbline reaches this branch; TracklineLength and TimeDuration
                        // stop after the second source.
                        if (Source3 == null || Source3.ID == Guid.Empty)
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} requires 4 sources to use for the calculation", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Select the third source to use for this summary calculation" }
                            });
                        }
                        else if (Source4 == null || Source4.ID == Guid.Empty)
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} requires 4 sources to use for the calculation", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Select the fourth source to use for this summary calculation" }
                            });
                        }
                    }
                }
            }

            // The errors found above sit in the shared _errors list before the base validation
            // runs; the base result is what this method returns.
            return base.Validate();
        }

        /// <summary>
        /// Cross-checks the item against its container. The output check runs first, then either
        /// the DateTime checks for TimeDuration or, for every other type, per-source numeric and
        /// polar checks, lat/lon pairing for distances, and a same-device check whenever Source2 is
        /// set. Several errors can be added in one call, and the shared _errors list is returned.
        /// Lookups by category use First and so expect the template to contain Outputs and
        /// MetaItems categories.
        /// </summary>
        public override List<EventTemplateValidationError> ValidateEventItem(EventTemplate container)
        {
            // Lets the base class add its own errors to _errors before the summary-specific
            // checks; its returned list is not used here.
            base.ValidateEventItem(container);

            if(SourceType == SummaryMetaItemSource.Output)
            {
                // An empty OutputID and an ID absent from the Outputs category get the same error,
                // and the membership test below is then skipped.
                if (OutputID == Guid.Empty || !container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Outputs).Items.Any(curOut => curOut.ID == OutputID))
                {
                    _errors.Add(new EventTemplateValidationError(this, "OutputID", CALLAREL.Validation.ErrorLevel.Error)
                    {
                        ErrorMessage = string.Format("{0} is missing an output selection to use for the calculation", this.DisplayNameForValidation),
                        Resolutions = new string[] { "Select a valid output source to use for this summary calculation" }
                    });
                }
                else if(CalcType != SummaryMetaItemType.TimeDuration)
                {
                    // First cannot throw here because the check above has already confirmed that
                    // an output with this ID exists.
                    OutputItemViewModel outItem = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Outputs).Items.First(curOut => curOut.ID == OutputID) as OutputItemViewModel;

                    // Source1 must be logged by the output, either as a meta item or as a sensor;
                    // Source2 is checked only when set. For example, an output logging Source1 as
                    // a sensor but not Source2 in either list fails the second clause and gets the
                    // error.
                    if((!outItem.MetaItemsToLog.Any(curMTL => curMTL.Item == Source1.ID) && !outItem.SensorsToLog.Any(curMTL => curMTL.Item == Source1.ID)) ||
                        (Source2 != null && Source2.ID != Guid.Empty && !outItem.MetaItemsToLog.Any(curMTL => curMTL.Item == Source2.ID) && !outItem.SensorsToLog.Any(curMTL => curMTL.Item == Source2.ID)))
                    {
                        _errors.Add(new EventTemplateValidationError(this, "OutputID", CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} is referencing an output which does not have the selected source used for the calculation", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Select a valid output source to use for this summary calculation" }
                        });
                    }
                }
            }

            // A time span is computed from two timestamps, so with meta item sources each set slot
            // must be a DateTime meta item; for TimeDuration with other source kinds no further
            // checks run here.
            if(CalcType == SummaryMetaItemType.TimeDuration)
            {
                if(SourceType == SummaryMetaItemSource.MetaItem)
                {
                    if(Source1 != null && Source1.ID != Guid.Empty)
                    {
                        // First throws if Source1 is not among the template's meta items, so this
                        // check assumes meta item IDs that still exist.
                        IElementItemViewModel curSource = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.First(curMI => curMI.ID == Source1.ID);

                        if(!(curSource is DateTimeMetaItemViewModel))
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} does not have a DateTime meta item specified as it's source", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Choose appropriate DateTime source for this summary meta item" }
                            });
                        }
                    }

                    // Source2 is checked the same way, with its own message naming the second
                    // source.
                    if (Source2 != null && Source2.ID != Guid.Empty)
                    {
                        IElementItemViewModel curSource = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.First(curMI => curMI.ID == Source2.ID);

                        if (!(curSource is DateTimeMetaItemViewModel))
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} does not have a DateTime meta item specified as it's second source", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Choose appropriate DateTime source for this summary meta item" }
                            });
                        }
                    }
                }
            }
            else
            {
                // Only the first two slots get the datafield, numeric and polar checks; Source3
                // and Source4 are covered only by the Rhumbline pairing checks below.
                validateSourceID(container, Source1);
                validateSourceID(container, Source2);

                // Distance calculations need a latitude and a longitude from the template's GNSS
                // message definitions; each pair is checked the same way, first Source1 and
                // Source2, then Source3 and Source4.
                if (CalcType == SummaryMetaItemType.Rhumbline || CalcType == SummaryMetaItemType.TracklineLength)
                {
                    if (Source2 != null && Source2.ID != Guid.Empty)
                    {
                        Guid src1ID = Source1.ID;
                        Guid src2ID = Source2.ID;

                        // An ID that is not a device config model is taken to be a meta item; a
                        // SensorMetaItemViewModel is replaced by its underlying datafield ID so
                        // the GNSS lookup sees the real Lat/Lon definition. An ID that is not
                        // among the meta items either, such as a DataHub category source, is kept.
                        if (!container.DevCfg.ConfigModels.ContainsKey(src1ID))
                        {
                            SensorMetaItemViewModel mic = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src1ID) as SensorMetaItemViewModel;
                            if (mic != null)
                                src1ID = mic.Source.ID;
                        }
                        if (!container.DevCfg.ConfigModels.ContainsKey(src2ID))
                        {
                            SensorMetaItemViewModel mic = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src2ID) as SensorMetaItemViewModel;
                            if (mic != null)
                                src2ID = mic.Source.ID;
                        }
                        // The pair may be given in either order: if the first ID is a latitude
                        // definition the second must be a longitude, and if the first is a
                        // longitude the second must be a latitude. For example, Source1 matching a
                        // LonDef and Source2 matching a LatDef passes; Source1 matching neither
                        // gets the "no longer valid" error and Source2 is not looked at.
                        if(!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LatDef.ID == src1ID))
                        {
                            if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LonDef.ID == src1ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} has a source which is no longer a valid latitude or longitude.", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Choose a valid Lat/Lon for the distance summary meta item" }
                                });
                            }
                            else if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LatDef.ID == src2ID))
                            {
                                // Reached when the first source is a longitude, so the second has
                                // to be a latitude.
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} does not have a valid latitude source.", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Choose a valid latitude for the distance summary meta item" }
                                });
                            }
                        }
                        else
                        {
                            // Reached when the first source is a latitude, so the second has to be
                            // a longitude.
                            if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LonDef.ID == src2ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} does not have a valid longitude source.", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Choose a valid longitude for the distance summary meta item" }
                                });
                            }
                        }
                    }

                    // The second pair is only checked when both Source3 and Source4 are set; a
                    // missing one is reported by Validate instead.
                    if (CalcType == SummaryMetaItemType.Rhumbline)
                    {
                        if (Source3 != null && Source3.ID != Guid.Empty && Source4 != null && Source4.ID != Guid.Empty)
                        {
                            Guid src3ID = Source3.ID;
                            Guid src4ID = Source4.ID;

                            // The same substitution as for the first pair: an ID that is not a
                            // device config model but is a sensor meta item is replaced by that
                            // meta item's datafield ID before the GNSS lookup.
                            if (!container.DevCfg.ConfigModels.ContainsKey(src3ID))
                            {
                                SensorMetaItemViewModel mic = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src3ID) as SensorMetaItemViewModel;
                                if (mic != null)
                                    src3ID = mic.Source.ID;
                            }
                            if (!container.DevCfg.ConfigModels.ContainsKey(src4ID))
                            {
                                SensorMetaItemViewModel mic = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src4ID) as SensorMetaItemViewModel;
                                if (mic != null)
                                    src4ID = mic.Source.ID;
                            }
                            // The pairing rule is the same as for Source1 and Source2, in either
                            // order.
                            if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LatDef.ID == src3ID))
                            {
                                if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LonDef.ID == src3ID))
                                {
                                    _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                    {
                                        ErrorMessage = string.Format("{0} has a source which is no longer a valid latitude or longitude.", this.DisplayNameForValidation),
                                        Resolutions = new string[] { "Choose a valid Lat/Lon for the distance summary meta item" }
                                    });
                                }
                                else if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LatDef.ID == src4ID))
                                {
                                    _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                    {
                                        ErrorMessage = string.Format("{0} does not have a valid latitude source.", this.DisplayNameForValidation),
                                        Resolutions = new string[] { "Choose a valid latitude for the distance summary meta item" }
                                    });
                                }
                            }
                            else
                            {
                                if (!container.ViewModel.GNSSMessageDefs.Any(curGNSSDef => curGNSSDef.LonDef.ID == src4ID))
                                {
                                    _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                    {
                                        ErrorMessage = string.Format("{0} does not have a valid longitude source.", this.DisplayNameForValidation),
                                        Resolutions = new string[] { "Choose a valid longitude for the distance summary meta item" }
                                    });
                                }
                            }
                        }
                    }
                }

                // The same-device check needs at least two sources, so single-source calculations
                // skip it. Each branch turns the source IDs into owning device IDs and the two
                // pairs are then compared.
                if (Source2 != null && Source2.ID != Guid.Empty)
                {
                    // These start as Guid.Empty and only the branches below set them; srcDev3ID
                    // and srcDev4ID are filled only for a Rhumbline with meta item sources, so in
                    // every other case they stay equal and the second comparison adds nothing.
                    Guid srcDev1ID = Guid.Empty;
                    Guid srcDev2ID = Guid.Empty;
                    Guid srcDev3ID = Guid.Empty;
                    Guid srcDev4ID = Guid.Empty;

                    // Sensor sources are datafield IDs themselves, so the device is read directly
                    // from each; Source3 and Source4 are not resolved in this branch.
                    if (SourceType == SummaryMetaItemSource.Sensor)
                    {
                        srcDev1ID = getDevIDFromDFID(container.DevCfg, Source1.ID);
                        srcDev2ID = getDevIDFromDFID(container.DevCfg, Source2.ID);
                    }
                    else if (SourceType == SummaryMetaItemSource.MetaItem)
                    {
                        // First throws if Source1 or Source2 is not among the template's meta
                        // items; the cast gives null for any meta item that is not a sensor meta
                        // item.
                        List<IElementItemViewModel> items = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items;
                        SensorMetaItemViewModel mic1 = items.First(curMI => curMI.ID == Source1.ID) as SensorMetaItemViewModel;
                        SensorMetaItemViewModel mic2 = items.First(curMI => curMI.ID == Source2.ID) as SensorMetaItemViewModel;

                        // Without a sensor meta item there is no datafield to trace to a device,
                        // so the device IDs stay Guid.Empty and the comparison below finds them
                        // equal.
                        if (mic1 == null || mic2 == null)
                        {
                            _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} is not using valid sensor feeds to calculate the summary.", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Ensure all sources feeding this summary calculation come directly from sensors, or from sources referencing sensors (like a sensor meta item)" },
                                FriendlyName = "Summary MetaItem"
                            });
                        }
                        else
                        {
                            srcDev1ID = getDevIDFromDFID(container.DevCfg, mic1.Source.ID);
                            srcDev2ID = getDevIDFromDFID(container.DevCfg, mic2.Source.ID);
                        }

                        // Only Rhumbline uses the second pair here; FirstOrDefault together with
                        // the null guards means an unset Source3 or Source4 gives null and the
                        // feed error instead of a throw.
                        if (CalcType == SummaryMetaItemType.Rhumbline)
                        {
                            // The null checks inside the predicates keep a missing slot from
                            // throwing while the items are scanned.
                            SensorMetaItemViewModel mic3 = items.FirstOrDefault(curMI => Source3 != null && curMI.ID == Source3.ID) as SensorMetaItemViewModel;
                            SensorMetaItemViewModel mic4 = items.FirstOrDefault(curMI => Source4 != null && curMI.ID == Source4.ID) as SensorMetaItemViewModel;

                            if (mic3 == null || mic4 == null)
                            {
                                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} is not using valid sensor feeds to calculate the summary.", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Ensure all sources feeding this summary calculation come directly from sensors, or from sources referencing sensors (like a sensor meta item)" },
                                    FriendlyName = "Summary MetaItem"
                                });
                            }
                            else
                            {
                                srcDev3ID = getDevIDFromDFID(container.DevCfg, mic3.Source.ID);
                                srcDev4ID = getDevIDFromDFID(container.DevCfg, mic4.Source.ID);
                            }
                        }
                    }
                    else if (SourceType == SummaryMetaItemSource.Output)
                    {
                        // Source IDs for an output are traced to devices as datafields; an ID that
                        // is not a datafield gives Guid.Empty, and if both are such IDs they
                        // compare equal.
                        srcDev1ID = getDevIDFromDFID(container.DevCfg, Source1.ID);
                        srcDev2ID = getDevIDFromDFID(container.DevCfg, Source2.ID);

                        // FirstOrDefault leaves curOutput null for an unknown OutputID, which
                        // skips these checks; that case was already reported by the output check
                        // at the start of the method.
                        OutputItemViewModel curOutput = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.Outputs).Items.FirstOrDefault(curOut => curOut.ID == OutputID) as OutputItemViewModel;
                        if (curOutput != null)
                        {
                            // Only the first missing source is reported: when Source1 is not
                            // logged by the output, Source2 is not checked.
                            if (!curOutput.MetaItemsToLog.Any(curMI => curMI.Item == Source1.ID) && !curOutput.SensorsToLog.Any(curSensor => curSensor.Item == Source1.ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} is referencing a source which is no longer contained within the specified output '{1}'.", this.DisplayNameForValidation, curOutput.Name),
                                    Resolutions = new string[] { "Choose appropriate datafield source for this summary meta item" },
                                    FriendlyName = "Summary MetaItem"
                                });
                            }
                            else if (!curOutput.MetaItemsToLog.Any(curMI => curMI.Item == Source2.ID) && !curOutput.SensorsToLog.Any(curSensor => curSensor.Item == Source2.ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} is referencing a source which is no longer contained within the specified output '{1}'.", this.DisplayNameForValidation, curOutput.Name),
                                    Resolutions = new string[] { "Choose appropriate datafield source for this summary meta item" },
                                    FriendlyName = "Summary MetaItem"
                                });
                            }
                        }
                    }

                    // getDevIDFromDFID returns Guid.Empty when a device cannot be found, so two
                    // unresolvable sources compare equal here and raise no error, while one
                    // resolved and one unresolved source do.
                    if (srcDev1ID != srcDev2ID)
                    {
                        _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} is using feeds from different sensors to calculate the summary.", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Ensure all sensors being used for this summary come from the same source device" },
                            FriendlyName = "Summary MetaItem"
                        });
                    }
                    // The two halves of the second lat/lon pair must also share a device; the
                    // first and second pairs are not compared with each other.
                    if (srcDev3ID != srcDev4ID)
                    {
                        _errors.Add(new EventTemplateValidationError(this, null, CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} is using feeds from different sensors to calculate the summary.", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Ensure all sensors being used for this summary come from the same source device" },
                            FriendlyName = "Summary MetaItem"
                        });
                    }
                }
            }

            // This returns the instance's shared _errors list, which holds everything added by the
            // base call and by the checks above.
            return _errors;
        }

        /// <summary>
        /// Checks one slot for ValidateEventItem and does nothing for an unset slot. The ID is
        /// resolved in this order: a device config model, which must be a numeric datafield; a
        /// DataHub category source, which must have one of the accepted category names; otherwise a
        /// template meta item, which must be a manual integer or decimal item or a sensor meta item
        /// over a numeric datafield. For PolarAverage the source must then also resolve to a polar
        /// datafield.
        /// </summary>
        private void validateSourceID(EventTemplate container, DTObj<Guid> src)
        {
            if (src != null && src.ID != Guid.Empty)
            {
                // Device config IDs are tried first, so an ID found here never reaches the DataHub
                // or meta item lookups.
                if (container.DevCfg.ConfigModels.ContainsKey(src.ID))
                {
                    // The two checks are independent: a model that is not a datafield also fails
                    // isDFNumeric, which returns false for it, so it gets both errors.
                    if (!(container.DevCfg.ConfigModels[src.ID] is DataFieldDefinitionModel))
                    {
                        _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} does not have a datafield specified as it's source", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Choose appropriate datafield source for this summary meta item" }
                        });
                    }

                    // Latitude and longitude datafields count as numeric here even when their
                    // IsNumeric flag is false.
                    if (!isDFNumeric(container.DevCfg, src.ID))
                    {
                        _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                        {
                            ErrorMessage = string.Format("{0} has a non-numeric datafield specified as it's source", this.DisplayNameForValidation),
                            Resolutions = new string[] { "Choose appropriate datafield source for this summary meta item" }
                        });
                    }
                }
                else
                {
                    // DataHub category sources are looked up by ID in the shared ReferenceModel
                    // instance and judged by category name alone.
                    DataFieldCatModel dataHubDF = null;
                    if (ReferenceModel.Instance.DataHubCategorySources.TryGetValue(src.ID, out dataHubDF))
                    {
                        // The case labels are matched exactly, case included; a category renamed
                        // in the reference data falls through to the default branch and is
                        // reported as non-numeric.
                        switch (dataHubDF.Name)
                        {
                            case "Latitude":
                            case "Longitude":
                            case "Count":
                            case "Other -- Integer":
                            case "Air Temperature":
                            case "Atmospheric Pressure":
                            case "Course Over Ground True":
                            case "Course Over Ground Magnetic":
                            case "Speed Over Ground":
                            case "Relative Wind Speed":
                            case "Relative Wind Direction":
                            case "Dew Point Temperature":
                            case "Relative Humidity":
                            case "Heading True":
                            case "Heading Magnetic":
                            case "Bearing True":
                            case "Bearing Magnetic":
                            case "Water Speed":
                            case "Water Temperature":
                            case "Water Conductivity":
                            case "Water Salinity":
                            case "Wet Bulb Temperature":
                            case "Depth":
                            case "Sound Velocity":
                            case "True Wind Speed":
                            case "True Wind Direction":
                            case "Shortwave Radiation":
                            case "Longwave Radiation":
                            case "Rain Rate":
                            case "Speed Over Water":
                            case "Sea Surface Temperature":
                            case "Specific Humidity":
                            case "Other -- Decimal":
                                break;

                            // Any category name not listed above, or a null name, is treated as
                            // non-numeric.
                            default:
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} has a non-numeric datafield specified as it's source", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Choose appropriate datafield source for this summary meta item" }
                                });
                                break;
                        }
                    }
                    else
                    {
                        // FirstOrDefault gives null for an ID that is found nowhere, and that case
                        // gets the "invalid source" error.
                        IElementItemViewModel srcMI = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src.ID);
                        if(srcMI == null)
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} has a invalid source", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Choose appropriate numeric source for this summary meta item" }
                            });
                        }
                        else if(!(srcMI is ManualMetaItemViewModel<int>) && !(srcMI is ManualMetaItemViewModel<double>))
                        {
                            // Manual integer and decimal meta items pass without a datafield; any
                            // other meta item must be a sensor meta item whose underlying
                            // datafield passes isDFNumeric.
                            if(!(srcMI is SensorMetaItemViewModel) || !isDFNumeric(container.DevCfg, (srcMI as SensorMetaItemViewModel).Source.ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} has a non-numeric sensor specified as it's source", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Choose appropriate numeric source for this summary meta item" }
                                });
                            }
                        }
                    }
                }

                // Runs after the numeric checks above and whatever they found, so a source can get
                // both a numeric error and a polar error.
                if (CalcType == SummaryMetaItemType.PolarAverage)
                {
                    // Polar average, src should have a polar feed on it
                    if (container.DevCfg.ConfigModels.ContainsKey(src.ID))
                    {
                        // A device config source must itself be listed among the template's polar
                        // datafields.
                        if (!container.ViewModel.PolarDataFields.Any(curPDF => curPDF.ID == src.ID))
                        {
                            _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                            {
                                ErrorMessage = string.Format("{0} is a polar average with a non-polar source", this.DisplayNameForValidation),
                                Resolutions = new string[] { "Switch to regular/Cartesian averaging for this source by creating a new 'Avg' summary meta item for it", "Change the source to one which is polar (COG, Heading, etc)" }
                            });
                        }
                    }
                    else
                    {
                        // FirstOrDefault gives null if src.ID is neither a device config model nor a
                        // meta item, for example a DataHub category source; that is reported below
                        // as a non-polar source.
                        IElementItemViewModel srcMI = container.ViewModel.Categories.First(cat => cat.Category == ElementCategoryViewModel.ElementCategory.MetaItems).Items.FirstOrDefault(curMI => curMI.ID == src.ID);
                        // Manual integer and decimal meta items pass the polar check as they do
                        // the numeric one.
                        if(!(srcMI is ManualMetaItemViewModel<int>) && !(srcMI is ManualMetaItemViewModel<double>))
                        {
                            // A sensor meta item passes only when its underlying datafield is
                            // listed as polar; a null srcMI fails the type test and gets the
                            // error.
                            if (!(srcMI is SensorMetaItemViewModel) || !container.ViewModel.PolarDataFields.Any(curPDF => curPDF.ID == (srcMI as SensorMetaItemViewModel).Source.ID))
                            {
                                _errors.Add(new EventTemplateValidationError(this, "Source", CALLAREL.Validation.ErrorLevel.Error)
                                {
                                    ErrorMessage = string.Format("{0} is a polar average with a non-polar source", this.DisplayNameForValidation),
                                    Resolutions = new string[] { "Switch to regular/Cartesian averaging for this source by creating a new 'Avg' summary meta item for it", "Change the source to one which is polar (COG, Heading, etc)" }
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks two OwnedBy relationships up from the datafield: datafield to its owner, then that
        /// owner to its own owner, whose ID is returned. Any failure on the way, such as an ID
        /// missing from the configuration or a model without an OwnedBy relationship, is caught and
        /// logged, and the result is Guid.Empty; a model that is not a datafield also gives
        /// Guid.Empty, without a log.
        /// </summary>
        private Guid getDevIDFromDFID(DeviceConfigurationModel devCfg, Guid dfID)
        {
            try
            {
                DataFieldDefinitionModel dfDef = devCfg.ConfigModels[dfID] as DataFieldDefinitionModel;
                if (dfDef != null)
                {
                    // First throws if there is no OwnedBy relationship; the exception is handled
                    // by the catch below.
                    RelationshipModel curRel = dfDef.Relationships.First(r => r.Type == RelationshipType.OwnedBy);
                    RelationshipModel parentDevChannelRel = curRel.RelatedConfigModel.Relationships.First(r => r.Type == RelationshipType.OwnedBy);
                    Guid parentDevID = parentDevChannelRel.RelatedConfigModel.ID;
                    return parentDevID;
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Unable to retrieve device id for datafield with id {0}", dfID.ToString());
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns true when the datafield is flagged numeric, or when its category reference model
        /// is named Latitude or Longitude. An ID missing from the configuration, a model that is
        /// not a datafield, or a category whose selected model is not a RefModel all give false,
        /// the first and last through the logged exception.
        /// </summary>
        private bool isDFNumeric(DeviceConfigurationModel devCfg, Guid dfID)
        {
            try
            {
                DataFieldDefinitionModel dfDef = devCfg.ConfigModels[dfID] as DataFieldDefinitionModel;
                if (dfDef != null)
                    return dfDef.IsNumeric || (dfDef.Category.SelectedRefModel as RefModel).Name == "Latitude" || (dfDef.Category.SelectedRefModel as RefModel).Name == "Longitude";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to retrieve data type for datafield with id {0}", dfID.ToString());
            }
            return false;
        }

        /// <summary>
        /// Values are read and written by member name in both XML and JSON, so renaming a member
        /// changes the stored form; the Description attributes hold display text for some members.
        /// </summary>
        public enum SummaryMetaItemType
        {
            [Description("Time")]
            TimeDuration = 0,
            MinimumValue = 1,
            MaximumValue = 2,
            [Description("Average")]
            AverageValue = 3,
            [Description("Polar Average")]
            PolarAverage = 4,
            [Description("Distance - Great Circle")]
            Rhumbline = 5,
            [Description("Distance - Trackline")]
            TracklineLength = 6
        }

        /// <summary>
        /// Sensor has no explicit value and so takes 2, the next after Output.
        /// </summary>
        public enum SummaryMetaItemSource
        {
            MetaItem = 0,
            Output = 1,
            Sensor
        }
    }
}
