using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ConfigZip;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace CALLAREL.ElroDor.Helpers
{
    /// <summary>
    /// Converts device configuration XML from the older (v4) format to the current one, either for
    /// a single document or for every stored configuration release. Conversion notes for the user
    /// accumulate in ConversionUserFeedback across calls and are never cleared by this class.
    /// </summary>
    internal class ConfigurationReleaseConverter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly WorkingConfigurationRepository _configRepository;
        private readonly ICallarelFileRepository _fileRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        /// <summary>
        /// Cache of rebuilt callarel_file elements keyed by file ID, kept for the life of the converter
        /// so each file is looked up in the stores only once across all releases converted.
        /// </summary>
        private Dictionary<Guid, XElement> _callarelFileRef = new Dictionary<Guid, XElement>();

        public ConfigurationReleaseConverter(WorkingConfigurationRepository configRepository, ICallarelFileRepository fileRepo, IAppSettingsRepository appSettingsRepository)
        {
            _configRepository = configRepository;
            _fileRepository = fileRepo;
            _appSettingsRepository = appSettingsRepository;
        }
        public string ConversionUserFeedback { get; private set; }

        /// <summary>
        /// Converts a loose document that is not part of a published release. Returns false when
        /// the XML is invalid, already in v5 format or cannot be converted; in those cases
        /// configXml is left untouched and the reason is appended to ConversionUserFeedback.
        /// </summary>
        public bool ConvertConfigurationXml(ref XDocument configXml)
        {
            _logger.Info("Converting earlier version Configuration XML to current.");
            return convert(ref configXml, false);
        }

        /// <summary>
        /// Releases are processed oldest first because each release's delta is computed against the
        /// previous converted release. All entity updates share one context and are saved in a
        /// single SaveChanges after the loop, so a failure on any release saves none of them. The
        /// outer catch logs that failure and does not rethrow it.
        /// </summary>
        public void ConvertAllReleases()
        {
            var releases = _configRepository.ConfigurationReleases.OrderBy(r => r.ReleaseTimestamp).ToList();
            try
            {
                using (var context = new callarelEntities())
                {
                    ConfigurationReleaseModel prevRelease = null;
                    foreach (ConfigurationReleaseModel release in releases.OrderBy(r => r.ReleaseTimestamp))
                    {
                        _logger.Trace("Converting Configuration Release with XmlReleaseID {0} to the current version.", release.XmlReleaseID);
                        try
                        {
                            convert(release, prevRelease);
                            // Find returns null for an ID with no row, and the next line would
                            // then throw, aborting the whole batch.
                            var configReleaseEntity = context.configuration_xml_release.Find(release.XmlReleaseID);
                            configReleaseEntity.xml_release_id = release.XmlReleaseID;
                            configReleaseEntity.ship_id = release.ShipID;
                            configReleaseEntity.release_timestamp = release.ReleaseTimestamp;
                            configReleaseEntity.released_by_user = release.ReleasedByUser;
                            configReleaseEntity.release_description = release.ReleaseDescription;
                            configReleaseEntity.configuration_xml = release.DeviceConfigurationXml.ToString();
                            configReleaseEntity.acq_machine_name = release.AcqMachineName;
                            configReleaseEntity.release_delta_xml = release.ReleaseDeltaXml == null ? null : release.ReleaseDeltaXml.ToString();
                            configReleaseEntity.config_xml_schema_def_id = release.XmlSchemaDefinition.ID;

                            // prevRelease is only advanced after a successful conversion, because
                            // the next release's delta is computed against it.
                            prevRelease = release;
                        }
                        catch(Exception exc)
                        {
                            _logger.Error(exc, "Error encountered converting Configuration Release with ID {0}.", release.XmlReleaseID);
                            throw;
                        }

                        _logger.Info("Configuration Release with XmlReleaseID {0} successfully converted, or did not need conversion.", release.XmlReleaseID);
                    }
                    context.SaveChanges();
                    _logger.Info("All Configuration Release successfully converted, or did not need conversion.");
                }
            }
            catch(Exception exc)
            {
                _logger.Error(exc, "Error encountered during the Configuration Release conversion process.");
            }
        }

        #region Private and Helper Conversion Methods
        /// <summary>
        /// Converts the release XML, fills in release attributes that older documents lacked,
        /// computes the delta when one is not stored, and stamps the current schema definition on
        /// the release. When the XML is already in v5 or fails the checks, the XML conversion
        /// returns false, but the attribute fill, delta and schema steps below still run on the
        /// document as it stands.
        /// </summary>
        private void convert(ConfigurationReleaseModel release, ConfigurationReleaseModel previousRelease)
        {
            XDocument releaseXml = release.DeviceConfigurationXml;
            convert(ref releaseXml, true);
            release.DeviceConfigurationXml = releaseXml;

            //conversion logic here to handle things that require release info
            XDocument devConfigXml = release.DeviceConfigurationXml;
            // These lookups assume the attributes exist. A missing device_configuration element or
            // attribute throws a NullReferenceException, which aborts the release loop.
            if (devConfigXml.Element("device_configuration").Attribute("creation_date").Value == "")
            {
                //if the creation date is empty, use the release timestamp
                devConfigXml.Element("device_configuration").SetAttributeValue("creation_date", release.ReleaseTimestamp.GetXmlDateTimeString());
            }
            if (devConfigXml.Element("device_configuration").Attribute("xml_release_id").Value == "")
            {
                //If the release GUID attribute is empty...it was blank or didn't exist pre v4.1.2
                devConfigXml.Element("device_configuration").SetAttributeValue("xml_release_id", release.XmlReleaseID);
            }
            if (devConfigXml.Element("device_configuration").Attribute("release_timestamp").Value == "")
            {
                //If the release timestamp attribute is empty...it was blank or didn't exist pre v4.1.5
                devConfigXml.Element("device_configuration").SetAttributeValue("release_timestamp", release.ReleaseTimestamp.GetXmlDateTimeString());
            }

            //If the release delta file is not provided, calculate it
            if (release.ReleaseDeltaXml == null)
            {
                // For the oldest release previousRelease is null, so the delta is computed against
                // no prior configuration.
                ConfigurationDeltaModel delta = _configRepository.GetConfigurationDelta(release.DeviceConfigurationXml,
                    previousRelease == null ? null : previousRelease.DeviceConfigurationXml);
                release.ReleaseDeltaXml = new XDocument(delta.GetXml());
            }
            release.XmlSchemaDefinition = _configRepository.Reference.CurrentConfigXmlSchemaDef;
        }

        /// <summary>
        /// Order matters throughout this method. SAMOS derived devices are removed before the XSLT
        /// runs. Calibration files are moved before empty Guids are replaced, so the Guid.Empty
        /// calibration IDs created there also get real Guids. Manufacturer names are reconciled
        /// before model names are adjusted. Derived sentence labels are forced before other
        /// sentence labels are reconciled.
        /// </summary>
        private bool convert(ref XDocument configXml, bool xmlIsInPublishedRelease)
        {
            // This stays empty; it is only used below to decide whether a blank line is prepended
            // to the feedback.
            string conversionUserFeedback = "";
            if (!checkConfigXml(configXml, xmlIsInPublishedRelease))
            {
                return false;
            }

            //This needs to come before the transform b/c the User Entered Value elements will be removed in that transform.
            //This removes the $DERIV device as well as all of its signals.  
            _logger.Trace("Configuration XML Conversion:  removing SAMOS Derived Interfaces.");
            // The match works on LocalName and on v4 element names, so it runs before the
            // transform renames them. The Element calls throw when a SensorDevice lacks
            // SensorDeviceType or SensorDeviceName.
            foreach (XElement samosIntElement in configXml.Descendants().Where(e => e.Name.LocalName == "SensorDevice" && 
                e.Element("SensorDeviceType").Value == "Derived Average" && e.Element("SensorDeviceName").Value.StartsWith("SAMOS")).ToList())
            {
                //Get and remove the $DERIV device and all of its messages 
                configXml.Descendants().Where(e => e.Name.LocalName == "SensorDevice" &&
                    e.Attribute("SensorDeviceID").Value == samosIntElement.Attribute("SensorDeviceID").Value).Remove();
                //Get and remove the signal for this device.
                string calResultDataFieldDefID = samosIntElement.Element("MessageDefinition").Element("CalculatedDerivedDataFieldDef").Element("DataFieldDefinition")
                    .Attribute("DataFieldDefID").Value;
                // This removes every DataFieldDefinition with that ID, including the one inside
                // the device that was already detached.
                configXml.Descendants().Where(e => e.Name.LocalName == "DataFieldDefinition" && e.Attribute("DataFieldDefID").Value == calResultDataFieldDefID).Remove();
            }

            // The transform returns a new document, so configXml is reassigned here and the
            // caller's ref sees the result.
            configXml = transformConfigXml(configXml);
            moveCalibrationFiles(configXml);
            configXml = replaceEmptyGuids(configXml);
            completeCallarelFileElements(configXml);

            //At this point we have no "other" elements, we have the reference ID or a User Entered Value where we could not find the ref ID.
            //Go about our reconciliation of these UER to reference entries.            
            List<XElement> otherElements = configXml.Descendants("other_manufacturer").ToList();
            reconcileUserEnteredElements(otherElements, "manufacturer", "Device Manufacturer");
            //The model needs to do manufacturer restructuring first, and then perform the usual steps after.
            adjustOtherModelNoNames(configXml);
            otherElements = configXml.Descendants("other_model").ToList();
            reconcileUserEnteredElements(otherElements, "model", "Device Model");
            otherElements = configXml.Descendants("other_physical_device_type").ToList();
            reconcileUserEnteredElements(otherElements, "physical_device_type", "Device Type");

            //Derived device models should always be $DERIV
            List<XElement> derivedMessageDefs = configXml.Descendants("message_definition").Where(md => md.Element("message_type").Value.StartsWith("Derived")).ToList();
            for (int i = 0; i < derivedMessageDefs.Count; ++i)
            {
                derivedMessageDefs[i].SetElementValue("sentence_label", "$DERIV");
                if (derivedMessageDefs[i].Element("other_sentence_label") != null)
                {
                    derivedMessageDefs[i].Element("other_sentence_label").Remove();
                }
            }

            otherElements = configXml.Descendants("other_sentence_label").ToList();
            reconcileUserEnteredElements(otherElements, "sentence_label", "Sentence Label");
            otherElements = configXml.Descendants("other_units").ToList();
            reconcileUserEnteredElements(otherElements, "units", "Units");

            _logger.Trace("Configuration XML Conversion:  renumbering display orders.");
            // Renumbered after reconciliation and the earlier removals, so the display order has
            // no gaps left by deleted elements.
            Utilities.SetDisplayOrders(configXml);

            //final serialization with validation of business rules      
            configXml = performFinalFormatting(configXml);

            string configConversionInfoFile = _appSettingsRepository.GetApplicationSetting("DefaultCALLARELFolder");
            // With no DefaultCALLARELFolder setting, the info file is written relative to the current
            // working directory.
            configConversionInfoFile = string.IsNullOrEmpty(configConversionInfoFile) ? ".\\config_conversion_info.txt" : (configConversionInfoFile + "\\config_conversion_info.txt");
            _configRepository.WriteConfigEvaluationInfo(configXml, configConversionInfoFile);

            string applicationConversionNote = string.IsNullOrEmpty(conversionUserFeedback) ? "" : conversionUserFeedback + Environment.NewLine;
            ConversionUserFeedback += applicationConversionNote +
                "Device Configuration XML converted from an CALLAREL v4 version." + Environment.NewLine +
                "A detailed conversion log can be found at " + configConversionInfoFile + Environment.NewLine;

            return true;
        }

        private bool checkConfigXml(XDocument configXml, bool xmlIsInPublishedRelease)
        {
            bool hasMissingRequiredData;
            if (!ConfigXmlUtilities.IsValidConfigurationXml(configXml, xmlIsInPublishedRelease, _logger, out hasMissingRequiredData))
            {
                string msg = "Not a valid Device Configuration XML.";
                _logger.Info(msg);
                ConversionUserFeedback += msg + Environment.NewLine;
                return false;
            }

            if (configXml.Root.Name == "device_configuration")
            {
                string msg = "Device Configuration XML is already in v5 format and does not need to be converted.";
                _logger.Info(msg);
                ConversionUserFeedback += msg + Environment.NewLine;
                return false;
            }

            if(!ConfigXmlUtilities.CheckConfigXmlForConversion(configXml, xmlIsInPublishedRelease, _logger, out hasMissingRequiredData))
            {
                string msg = "Device Configuration XML cannot be converted.  Specifics logged in ConfigurationReleaseConverter log.";
                _logger.Info(msg);
                ConversionUserFeedback += msg + Environment.NewLine;
                return false;
            }
            return true;

        }

        private XDocument transformConfigXml(XDocument configXml)
        {
            _logger.Trace("Configuration XML Conversion:  applying the DeviceConfiguration4to5.xslt transform to the Configuration XML.");
            XDocument transformedXml = new XDocument();

            string sXslFile = "";
            // HttpRuntime.AppDomainAppId is non-null only when hosted in ASP.NET. In that case the
            // XSLT is loaded from the web bin folder; otherwise it is loaded relative to the
            // current directory.
            if (HttpRuntime.AppDomainAppId != null)
            {
                sXslFile = HttpRuntime.BinDirectory + "\\DeviceConfiguration4to5.xslt";
            }
            else
            {
                sXslFile = "DeviceConfiguration4to5.xslt";
            }            
            using (XmlWriter xwriter = transformedXml.CreateWriter())
            {
                XslCompiledTransform transform = new XslCompiledTransform();
                transform.Load(sXslFile);
                transform.Transform(configXml.CreateReader(), xwriter);
            }
            return transformedXml;
        }

        /// <summary>
        /// Every occurrence of the all-zero Guid text gets its own new Guid, so two empty IDs
        /// become two different values.
        /// </summary>
        private XDocument replaceEmptyGuids(XDocument releaseXml)
        {
            _logger.Trace("Configuration XML Conversion:  replacing empty Guids with new Guids.");

            //CALLAREL v4.0 sometimes has empty Guids in places.  These need to be a real Guid otherwise the 
            //reference data will not be found when looking up information.  Replace these values
            //with new Guids.            

            string xmlString = releaseXml.ToString();
            //we're going to modify this as a string a bit, so throw it in a string builder
            var sb = new StringBuilder(xmlString);
            MatchCollection matches = Regex.Matches(xmlString, "00000000-0000-0000-0000-000000000000");
            // Match indexes refer to the original string. Replacing in place stays aligned only
            // because each new Guid string has the same 36 characters as the one it replaces.
            foreach (Match m1 in matches)
            {
                //the match is the empty Guid.  remove the empty Guid and replace with a new Guid.
                sb.Remove(m1.Index, 36);
                Guid newGuid = Guid.NewGuid();
                sb.Insert(m1.Index, newGuid.ToString());
            }
            return XDocument.Parse(sb.ToString());
        }

        private void completeCallarelFileElements(XDocument releaseXml)
        {
            _logger.Trace("Configuration XML Conversion:  completing CALLAREL File elements with new format elements.");
            List<XElement> callarelFileElements = releaseXml.Descendants("callarel_file").ToList();
            for (int i = 0; i < callarelFileElements.Count; ++i)
            {
                //for each callarel_file element:
                // - look up the file by its ID in the database.
                // - replace element by the callarel_file element returned from this lookup

                Guid callarelGuid = Guid.Parse(callarelFileElements[i].Attribute("callarel_file_id").Value);
                XElement callarelEl;
                if (_callarelFileRef.ContainsKey(callarelGuid))
                {
                    callarelEl = _callarelFileRef[callarelGuid];
                }
                else
                {
                    //Retrieve file from the DB.
                    CallarelFileModel callarelModel = _fileRepository.GetFromConfigStore(callarelGuid, false, false);
                    if (callarelModel == null)
                    {
                        callarelModel = _fileRepository.GetFromArchiveStore(callarelGuid, false, false);
                    }
                    if (callarelModel == null)
                    {
                        //This should never happen, but if the file info is missing in the DB but the file is referenced in the XML, it must just be left as is
                        string msg = string.Format("File not found in the database during the conversion of an earlier version Configuration XML.  The missing file ID is {0}", callarelGuid);
                        _logger.Info(msg);
                        ConversionUserFeedback += msg + Environment.NewLine;
                        callarelEl = callarelFileElements[i];
                    }
                    else
                    {
                        //Retrieved the file from the DB.
                        callarelEl = callarelModel.GetXml();
                    }
                    // Even unresolved files are cached, so the "not found" note is reported once
                    // per file ID rather than once per reference.
                    _callarelFileRef.Add(callarelGuid, callarelEl);
                }
                //Finally, replace element x with new serialized element
                callarelFileElements[i].ReplaceWith(callarelEl);
            }
        }

        /// <summary>
        /// Each calibration_file is attached to the physical_device_calibration with the latest
        /// calibration_date under the same parent. When there is none, a new calibration is created
        /// dated now with an empty ID, which replaceEmptyGuids later fills in.
        /// </summary>
        private void moveCalibrationFiles(XDocument releaseXml)
        {
            _logger.Trace("Configuration XML Conversion:  moving Calibration File elements to the latest physical_device_calibration element.");
            //In v4, calibration files were special callarel_calibration elements that were pointed at via a configuration_item_list element
            //We're going to transform those calibration file elements into callarel_file elements, and then place them into the appropriate position
            //in the serial model.
            //Desired output would be like:
            //
            //<physical_device_calibration device_calibration_id="00000000-0000-0000-0000-000000000000">
            //   <calibration_date>2015-08-12T18:32:12.000Z</calibration_date>
            //   <notes>Generated during CALLAREL update.  Please verify that the file is attached to the correct calibration date.</notes>
            //   <calibration_file>
            //      <callarel_file...../>
            //   </calibration_file>
            //</physical_device_calibration>
            List<XElement> calElements = releaseXml.Descendants("calibration_file").ToList();
            for (int i = 0; i < calElements.Count; ++i)
            {
                XElement parentElement = calElements[i].Parent;
                List<XElement> calibrationElements = parentElement.Descendants("physical_device_calibration").ToList();
                if (calibrationElements.Count == 0)
                {
                    //No calibration element, so create a new one at the end
                    var newCalEl = new XElement("physical_device_calibration");
                    newCalEl.Add(new XAttribute("device_calibration_id", Guid.Empty));
                    newCalEl.Add(new XElement("calibration_date", DateTime.UtcNow));
                    // Adding a parented element to a new parent copies it, so the original still
                    // has to be removed afterwards.
                    newCalEl.Add(calElements[i]);
                    newCalEl.Add(new XElement("notes", "The calibration date was generated during CALLAREL update.  Please view the file and modify the calibration date as needed."));
                    parentElement.Add(newCalEl);
                }
                else
                {
                    //We have an existing device_calibration_element, so place this calibraiton element into the latest one.                    
                    XElement latestCalEl = calibrationElements.OrderByDescending(e => DateTime.Parse(e.Element("calibration_date").Value)).First();
                    latestCalEl.Add(calElements[i]);
                    latestCalEl.Add(new XElement("notes", "Generated during CALLAREL update.  Please verify that the file is attached to the correct calibration date."));
                }
                //now remove the element of item list type
                calElements[i].Remove();
            }
        }

        /// <summary>
        /// Each manufacturer can name its own "Other" model through other_model_id. A model whose
        /// value is "Other" or starts with "Other " is replaced by the generic model name for the
        /// sibling manufacturer, matched exactly by name. It is left unchanged when no manufacturer
        /// matches.
        /// </summary>
        private void adjustOtherModelNoNames(XDocument releaseXml)
        {
            //Walk down model elements to find the "other" model values, which may have changed due to manufacturer name changed
            //If they have, update the other model name
            using (var context = new callarelEntities())
            {
                var modelMfgRef = context.models.Join(context.manufacturers, model => model.model_id,
                    manufacturer => manufacturer.other_model_id, (model, manufacturer) =>
                    new { manufacturerName = manufacturer.manufacturer_name, otherModelName = model.model_name }).ToList();
                List<XElement> modelElements = releaseXml.Descendants("model").Where(m => m.Value == "Other" || m.Value.StartsWith("Other ")).ToList();
                for (int i = 0; i < modelElements.Count; ++i)
                {
                    //now see if we have a match for manufacturer for this model
                    string mfgNameInXml = modelElements[i].Parent.Element("manufacturer").Value;
                    var matchingMfgModel = modelMfgRef.FirstOrDefault(r => r.manufacturerName == mfgNameInXml);
                    if (matchingMfgModel != null)
                    {
                        modelElements[i].Value = matchingMfgModel.otherModelName;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the given other_* values and appends one feedback note that lists the values whose
        /// mapping failed, for example "   - A, B".
        /// </summary>
        private void reconcileUserEnteredElements(List<XElement> otherElements, string refElementName, string referenceFriendlyName)
        {
            List<string> valuesWithMappingError;
            reconcileUserEnteredRefValues(otherElements, refElementName, out valuesWithMappingError);
            //These can be grouped by invalid ref value, since they all get treated the same.
            string applicationConversionNote = "";
            if (valuesWithMappingError.Any())
            {
                applicationConversionNote += "The following " + referenceFriendlyName +
                    " user-entered values may not be correctly mapped to reference values:" + Environment.NewLine + "   - ";
                foreach (string val in valuesWithMappingError)
                {
                    applicationConversionNote += val + ", ";
                }
                // Strips the trailing ", " left by the loop.
                applicationConversionNote = applicationConversionNote.Substring(0, applicationConversionNote.Length - 2) + Environment.NewLine;
            }
            if(!String.IsNullOrEmpty(applicationConversionNote))
            {
                ConversionUserFeedback += applicationConversionNote + Environment.NewLine;
            }
        }

        private void reconcileUserEnteredRefValues(List<XElement> otherElements, string refElementName, out List<string> valuesWithMappingError)        
        {
            valuesWithMappingError = new List<string>();
            _logger.Trace("Configuration XML Conversion:  reconciling '{0}' user entered reference values.", refElementName);
            for (int i = 0; i < otherElements.Count; i++)
            {
                if (string.IsNullOrEmpty(otherElements[i].Value))
                {
                    //Do not allow empty other_ reference values - they will still be considered valid
                    //so when validating the config, two values will be found for the elements in question
                    //which means that a blank will unintentionally write-over the other_ value.
                    continue;
                }

                var userEntRefVal = new UserEnteredRefValue(refElementName, otherElements[i].Value);
                if (userEntRefVal.IsErrorGettingMapping)
                {
                    valuesWithMappingError.Add(userEntRefVal.UserEnteredValue);
                }
                // An errored value may still carry a mapping, so both checks are made
                // independently.
                if (userEntRefVal.MappedReferenceID != null)
                {
                    if (refElementName == "model")
                    {
                        //validate that we don't have a manufacturer/model mismatch
                        string manufacturerName = otherElements[i].Parent.Element("manufacturer").Value;
                        using (var context = new callarelEntities())
                        {
                            // A model match is only applied when it belongs to the manufacturer in
                            // the same parent; otherwise the other_model value stays as entered.
                            if (!context.models.Any(m => m.model_id == userEntRefVal.MappedReferenceID.Value && m.manufacturer.manufacturer_name == manufacturerName))
                            {
                                continue;
                            }
                        }
                    }
                    //since we found the match, change the element to include the entered value, and blank out the old one
                    otherElements[i].Parent.SetElementValue(refElementName, getUserEditableReferenceValue(refElementName, userEntRefVal.MappedReferenceID.Value));
                    // The other_ element is emptied rather than removed, which is why empty values
                    // are skipped on later passes.
                    otherElements[i].SetValue("");
                }
            }
        }

        /// <summary>
        /// Returns the display name for a reference ID. An element name not listed here yields
        /// null, which SetElementValue treats as removing the element.
        /// </summary>
        private string getUserEditableReferenceValue(string refElementName, int refID)
        {
            switch (refElementName)
            {
                case "manufacturer":
                    return _configRepository.Reference.Manufacturers[refID].Name;
                case "model":
                    return _configRepository.Reference.ModelNos[refID].Name;
                case "physical_device_type":
                    return _configRepository.Reference.PhysicalDeviceTypes[refID].Name;
                case "sentence_label":
                    return _configRepository.Reference.SentenceLabels[refID].Name;
                case "units":
                    return _configRepository.Reference.Units[refID].Name;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rebuilding through the domain model drops ship_code, so it is saved first and written
        /// back afterwards.
        /// </summary>
        private XDocument performFinalFormatting(XDocument configXml)
        {
            //The config XML is converted to a domain-model, and then back
            //to XML again to ensure correct formatting per the business rules in the application.
            _logger.Trace("Configuration XML Conversion:  performing final formatting and validation by inflating the Configuration XML to a DeviceConfigurationModel and then serializing back to XML.");
            string shipCode = configXml.Root.Attribute("ship_code").Value;
            DeviceConfigurationModel devConfigModel = _configRepository.GetDeviceConfigFromXml(configXml, false, false);
            _logger.Trace("Configuration XML Conversion:  inflation to DeviceConfigurationModel complete.");
            //Ensure no 'comment' is longer than 2000 characters, for EventMonitoring queries
            foreach (ConfigModel cfg in devConfigModel.ConfigModels.Values.Where(m => m.Comment != null && m.Comment.Length > 2000).ToList())
            {
                // Example: a 2500-character comment keeps only its first 2000 characters.
                cfg.Comment = cfg.Comment.Substring(0, 2000);
            }
            devConfigModel.DatabaseVersionNumber = _configRepository.Reference.DatabaseVersionNumber;
            XDocument newXml = devConfigModel.GetDeviceConfigurationXml();
            newXml.Root.SetAttributeValue("ship_code", shipCode);
            _logger.Trace("Configuration XML Conversion:  serialization to XML complete.");
            return newXml;
        }


        #endregion
    }
}
