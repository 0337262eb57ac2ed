/*
 * Turns a stored configuration release back into the in-memory working configuration, builds a zip
 * archive of the current release, copies release models onto Entity Framework release rows, and
 * works out what changed between two published device configuration XML documents. Delta work
 * starts in getConfigurationDeltaForPublish, which reads the current configuration's XML under
 * _locker and passes it with the new XML to GetConfigurationDelta. That method walks each kind of
 * config model element and hands each new/old pair to getChangesForConfigModelElement, then to
 * compareConfigModelElements, which records per-property changes through addModification. The
 * shared state is _cfeContext, _reference and WorkingDeviceConfiguration. The small ...IsChanged
 * helpers compare model values by count and ID instead of by XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Xml.Linq;
using System.Linq;
using System.Linq.Expressions;
using CALLAREL.Validation;
using System.Configuration;
using System.Web;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.ConfigZip;
using NLog;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository, IDeviceConfigurationRepository, IDisposable
    {
        /// <summary>
        /// Replaces the working configuration with the contents of a stored release. This is
        /// allowed only when the ship has no sensor_interface or physical_device rows in the
        /// context. The result is left unchanged, with no release identity and no pending
        /// deletions.
        /// </summary>
        public void InflateReleaseToWorkingConfiguration(Guid xmlReleaseID)
        {
            string shipCode = _reference.Ships[_shipID].ShipCode;
            // Precondition check against the database. Inflating on top of existing rows would mix
            // two configurations, so the caller has to clear the ship's working configuration
            // first.
            if (_cfeContext.sensor_interface.Any(i => i.ship_id == _shipID) || _cfeContext.physical_device.Any(d => d.ship_id == _shipID))
            {
                throw new ConfigurationImportException($"The working configuration for ship {shipCode} must be cleared before performing this operation.");
            }


            ConfigurationReleaseModel xmlRelease = GetConfigurationRelease(xmlReleaseID, false);
            if (xmlRelease == null)
            {
                throw new ConfigurationImportException("No configuration release found for ship " + shipCode + " with ID " + xmlReleaseID.ToString());
            }
            // The release is converted to a device configuration model, and its parts are copied
            // into the working configuration one by one.
            DeviceConfigurationModel releaseDevConfig = GetDeviceConfigFromRelease(xmlRelease);
            // These assignments hand over the same collection objects that releaseDevConfig holds.
            // Later edits to the working configuration therefore act on those objects directly.
            WorkingDeviceConfiguration.Ship = releaseDevConfig.Ship;
            WorkingDeviceConfiguration.ConfigModels = releaseDevConfig.ConfigModels;
            WorkingDeviceConfiguration.DeviceInstallationModels = releaseDevConfig.DeviceInstallationModels;
            WorkingDeviceConfiguration.CallarelFileModels = releaseDevConfig.CallarelFileModels;
            WorkingDeviceConfiguration.DatabaseVersionNumber = releaseDevConfig.DatabaseVersionNumber;
            // Clearing the release ID, timestamp and delta means the inflated working
            // configuration carries no release identity of its own.
            WorkingDeviceConfiguration.XmlReleaseID = null;
            WorkingDeviceConfiguration.ReleaseTimestamp = null;
            WorkingDeviceConfiguration.ConfigurationDelta = null;

            // Pending deletions from before the inflation are discarded so they cannot be applied
            // against the freshly loaded models.
            WorkingDeviceConfiguration.DeletedConfigModels.Clear();
            WorkingDeviceConfiguration.DeletedDeviceInstallationModels.Clear();

            // Every inflated model is marked Unchanged, so the loaded contents start with no
            // pending adds or edits.
            foreach (ConfigModel config in WorkingDeviceConfiguration.ConfigModels.Values)
            {
                config.State = CallarelModelState.Unchanged;
            }
            foreach (DeviceInstallationModel install in WorkingDeviceConfiguration.DeviceInstallationModels.Values)
            {
                install.State = CallarelModelState.Unchanged;
            }
            foreach (CallarelFileModel file in WorkingDeviceConfiguration.CallarelFileModels.Values)
            {
                // A file whose data is null or empty has its bytes loaded through the file
                // repository. Files that already carry data are left as they are.
                if (file.FileData == null || file.FileData.Length == 0)
                {
                    _fileRepository.LoadCallarelFileData(file, true, true);
                }
                // FileStore is reset to None for each file, whether or not its data had to be
                // loaded.
                file.FileStore = CallarelFileStore.None;
            }
        }

        /// <summary>
        /// Builds a zip archive of CurrentConfigurationRelease and returns the ZipArchiveFile
        /// value. That value is read before the ZipShip instance is disposed at the end of the
        /// using block.
        /// </summary>
        public string GetZipShip()
        {
            using (var zipShip = new ZipShip(_fileRepository))
            {
                zipShip.CreateZipShipArchive(CurrentConfigurationRelease);
                return zipShip.ZipArchiveFile;
            }
        }

        #region Shared Helper Methods

        /// <summary>
        /// Resolves a ship code to a ship ID. Direct ship codes are checked first and aliases
        /// second, and the first match wins in each. 0 is returned when neither matches, and that
        /// value is also what triggers the alias lookup.
        /// </summary>
        private int getShipID(string shipCode)
        {
            int shipID = 0;
            if (_reference.Ships.Values.Any(s => s.ShipCode == shipCode))
            {
                shipID = _reference.Ships.First(s => s.Value.ShipCode == shipCode).Key;
            }
            if (shipID == 0 && _reference.ShipCodeAliases.Any(a => a.ShipCode == shipCode))
            {
                shipID = _reference.ShipCodeAliases.First(a => a.ShipCode == shipCode).ShipID;
            }
            return shipID;
        }

        /// <summary>
        /// Creates an empty working configuration model and fills it from the database through
        /// DeviceConfigurationLoader, using the master config model repository.
        /// </summary>
        private WorkingConfigurationModel getWorkingConfiguration()
        {
            var workingDeviceConfig = new WorkingConfigurationModel();
            var loader = new DeviceConfigurationLoader(workingDeviceConfig, _appSettings);
            loader.LoadFromDatabase(_masterConfigModelRepository);
            return workingDeviceConfig;
        }

        #endregion 

        #region Config Release Entity Save methods

        /// <summary>
        /// Copies every release field onto the entity. The configuration XML is stored as its
        /// serialized string. A null delta XML stays null, but DeviceConfigurationXml and
        /// XmlSchemaDefinition are dereferenced, so both must be set.
        /// </summary>
        private void transferReleaseDataToEntity(ConfigurationReleaseModel releaseModel, configuration_xml_release releaseEntity)
        {
            releaseEntity.xml_release_id = releaseModel.XmlReleaseID;
            releaseEntity.ship_id = releaseModel.ShipID;
            releaseEntity.release_timestamp = releaseModel.ReleaseTimestamp;
            releaseEntity.released_by_user = releaseModel.ReleasedByUser;
            releaseEntity.release_description = releaseModel.ReleaseDescription;
            releaseEntity.configuration_xml = releaseModel.DeviceConfigurationXml.ToString();
            releaseEntity.acq_machine_name = releaseModel.AcqMachineName;
            releaseEntity.release_delta_xml = releaseModel.ReleaseDeltaXml == null ? null : releaseModel.ReleaseDeltaXml.ToString();
            releaseEntity.config_xml_schema_def_id = releaseModel.XmlSchemaDefinition.ID;
        }

        /// <summary>
        /// Stages a new release row in the context. Nothing reaches the database until the
        /// context's changes are saved.
        /// </summary>
        private void addConfigReleaseEntity(ConfigurationReleaseModel releaseModel)
        {
            _logger.Trace($"Adding new  configuration release {releaseModel.XmlReleaseID}.");

            var releaseEntity = new configuration_xml_release();
            transferReleaseDataToEntity(releaseModel, releaseEntity);
            _cfeContext.configuration_xml_release.Add(releaseEntity);
        }

        /// <summary>
        /// Overwrites an existing release row. The release must already exist, because Find returns
        /// null when no row has that key and the copy step dereferences the result.
        /// </summary>
        private void editConfigReleaseEntity(ConfigurationReleaseModel releaseModel)
        {
            _logger.Trace($"Editing configuration release {releaseModel.XmlReleaseID}.");

            var releaseEntity = _cfeContext.configuration_xml_release.Find(releaseModel.XmlReleaseID);
            transferReleaseDataToEntity(releaseModel, releaseEntity);
            // Marking the entry Modified makes Entity Framework treat all mapped columns as
            // changed, not just the ones whose values differ.
            _cfeContext.Entry(releaseEntity).State = System.Data.Entity.EntityState.Modified;
        }

        #endregion

        #region Publish Methods

        /// <summary>
        /// Compares a new device configuration document with the previous one, or with nothing.
        /// Example: old has sensor interfaces A and B, new has A with an edited child and C. The
        /// result lists C as added, A as modified with that property, and B as deleted.
        /// </summary>
        internal ConfigurationDeltaModel GetConfigurationDelta(XDocument deviceConfigXml, XDocument previousDeviceConfigXml)
        {
            var delta = new ConfigurationDeltaModel();

            // Both documents are copied with the XDocument copy constructor, so stripping ignored
            // elements below does not alter the caller's documents.
            var newXdoc = new XDocument(deviceConfigXml);
            XDocument oldXdoc = null;
            if (previousDeviceConfigXml != null)
            {
                oldXdoc = new XDocument(previousDeviceConfigXml);
            }

            // StartingReleaseID stays Guid.Empty when there is no previous document or it lacks an
            // xml_release_id attribute. The new document, however, must carry that attribute on
            // its root.
            Guid previousXmlReleaseID = Guid.Empty;
            if (oldXdoc != null && oldXdoc.Element("device_configuration").Attribute("xml_release_id") != null)
            {
                previousXmlReleaseID = Guid.Parse(oldXdoc.Element("device_configuration").Attribute("xml_release_id").Value);
            }
            delta.StartingReleaseID = previousXmlReleaseID;
            delta.EndingReleaseID = Guid.Parse(newXdoc.Root.Attribute("xml_release_id").Value);

            // Each element named in _ignoreElementsForCompare is removed from both copies, so
            // differences inside those elements never reach the comparison.
            for (int i = 0; i < _ignoreElementsForCompare.Count; i++)
            {
                newXdoc.Descendants(_ignoreElementsForCompare[i]).Remove();
                if (oldXdoc != null)
                {
                    oldXdoc.Descendants(_ignoreElementsForCompare[i]).Remove();
                }
            }

            // Only sensor_interface elements directly under the root are examined. Each one is
            // matched to an old element by parsed GUID, and no match means it is recorded as
            // added.
            foreach (var siElement in newXdoc.Root.Elements("sensor_interface").ToList())
            {
                var configModelID = Guid.Parse(siElement.Attribute("sensor_interface_id").Value);
                var oldConfigModel = oldXdoc != null ? oldXdoc.Root.Elements("sensor_interface").FirstOrDefault(e => (Guid.Parse((string)e.Attribute("sensor_interface_id")) == configModelID)) : null;
                getChangesForConfigModelElement(configModelID, siElement, oldConfigModel, delta);
            }

            // message_definition elements are looked for at any depth in both documents.
            foreach (var mdElement in newXdoc.Descendants("message_definition").ToList())
            {
                var configModelID = Guid.Parse(mdElement.Attribute("message_definition_id").Value);
                var oldConfigModel = oldXdoc != null ? oldXdoc.Descendants("message_definition").FirstOrDefault(e => (Guid.Parse((string)e.Attribute("message_definition_id")) == configModelID)) : null;
                getChangesForConfigModelElement(configModelID, mdElement, oldConfigModel, delta);
            }

            // Only data_field_definition elements that are direct children of a message_definition
            // are taken from the new document. The old match must have child elements, so a bare
            // element that carries only the ID is not used as the counterpart.
            foreach (var dfdElement in newXdoc.Descendants("message_definition").Elements("data_field_definition").ToList())
            {
                var configModelID = Guid.Parse(dfdElement.Attribute("data_field_def_id").Value);
                var oldConfigModel = oldXdoc != null ? oldXdoc.Descendants("data_field_definition").FirstOrDefault(e => (Guid.Parse((string)e.Attribute("data_field_def_id")) == configModelID) && e.HasElements) : null;
                getChangesForConfigModelElement(configModelID, dfdElement, oldConfigModel, delta);
            }

            // Calculated-result field definitions go through the same matching, drawn from
            // calc_result_data_field_defs.
            foreach (var dfdElement in newXdoc.Descendants("calc_result_data_field_defs").Elements("data_field_definition").ToList())
            {
                var configModelID = Guid.Parse(dfdElement.Attribute("data_field_def_id").Value);
                var oldConfigModel = oldXdoc != null ? oldXdoc.Descendants("data_field_definition").FirstOrDefault(e => (Guid.Parse((string)e.Attribute("data_field_def_id")) == configModelID) && e.HasElements) : null;
                getChangesForConfigModelElement(configModelID, dfdElement, oldConfigModel, delta);
            }

            // ToList takes a snapshot of each element set before the comparisons run.
            foreach (var pdElement in newXdoc.Root.Descendants("physical_device").ToList())
            {
                var configModelID = Guid.Parse(pdElement.Attribute("physical_device_id").Value);
                var oldConfigModel = oldXdoc != null ? oldXdoc.Root.Descendants("physical_device").FirstOrDefault(e => (Guid.Parse((string)e.Attribute("physical_device_id")) == configModelID)) : null;
                getChangesForConfigModelElement(configModelID, pdElement, oldConfigModel, delta);
            }

            // Deletions are only looked for when there is a previous document. An ID present in
            // old but absent from new is added to DeletedConfigModels. These checks compare raw
            // attribute strings rather than parsed GUIDs.
            if (oldXdoc != null)
            {
                foreach (XElement element in oldXdoc.Descendants("sensor_interface"))
                {
                    var id = element.Attribute("sensor_interface_id").Value;
                    if (!(newXdoc.Descendants("sensor_interface").Select(x => x.Attribute("sensor_interface_id").Value)).Contains(id))
                    {
                        delta.DeletedConfigModels.Add(Guid.Parse(id));
                    }
                }

                foreach (XElement element in oldXdoc.Descendants("message_definition"))
                {
                    var id = element.Attribute("message_definition_id").Value;
                    if (!(newXdoc.Descendants("message_definition").Select(x => x.Attribute("message_definition_id").Value)).Contains(id))
                    {
                        delta.DeletedConfigModels.Add(Guid.Parse(id));
                    }
                }

                foreach (XElement element in oldXdoc.Descendants("data_field_definition"))
                {
                    var id = element.Attribute("data_field_def_id").Value;
                    if (!(newXdoc.Descendants("data_field_definition").Select(x => x.Attribute("data_field_def_id").Value)).Contains(id))
                    {
                        delta.DeletedConfigModels.Add(Guid.Parse(id));
                    }
                }

                foreach (XElement element in oldXdoc.Descendants("physical_device"))
                {
                    var id = element.Attribute("physical_device_id").Value;
                    if (!(newXdoc.Descendants("physical_device").Select(x => x.Attribute("physical_device_id").Value)).Contains(id))
                    {
                        delta.DeletedConfigModels.Add(Guid.Parse(id));
                    }
                }

                // device_image elements are examined only here, for removal. No added or modified
                // entries are produced for them.
                foreach (XElement element in oldXdoc.Descendants("device_image"))
                {
                    var id = element.Attribute("device_image_id").Value;
                    if (!(newXdoc.Descendants("device_image").Select(x => x.Attribute("device_image_id").Value)).Contains(id))
                    {
                        delta.DeletedConfigModels.Add(Guid.Parse(id));
                    }
                }
            }
            return delta;
        }

        /// <summary>
        /// Holding _locker keeps the current configuration's XML and the delta computed from it
        /// together. When there is no current configuration, the previous document is null, so
        /// every model comes out as added and StartingReleaseID is Guid.Empty.
        /// </summary>
        private ConfigurationDeltaModel getConfigurationDeltaForPublish(XDocument newDeviceConfigXml)
        {
            ConfigurationDeltaModel delta = null;
            lock (_locker)
            {
                XDocument previousDeviceConfigXml = CurrentDeviceConfiguration?.GetDeviceConfigurationXml();
                delta = GetConfigurationDelta(newDeviceConfigXml, previousDeviceConfigXml);
            }
            return delta;
        }

        /// <summary>
        /// A missing old element means the model is new. Otherwise the two elements go to
        /// compareConfigModelElements for property-level changes.
        /// </summary>
        private void getChangesForConfigModelElement(Guid configModelID, XElement newConfigModelElement, XElement oldConfigModelElement, ConfigurationDeltaModel delta)
        {
            if (oldConfigModelElement == null)
            {
                delta.AddedConfigModels.Add(configModelID);
                return;
            }

            compareConfigModelElements(configModelID, newConfigModelElement, oldConfigModelElement, delta);
        }
        /// <summary>
        /// Finds which child properties differ between two versions of one config model. Identical
        /// serialized elements return at once. Otherwise there are three passes: children only in
        /// new, children only in old, and children in both. Each difference becomes one
        /// ConfigModelChange.
        /// </summary>
        private void compareConfigModelElements(Guid configModelID, XElement newConfigModelElement, XElement oldConfigModelElement, ConfigurationDeltaModel delta)
        {
            // Names a child entry to skip in the final loop. It is set after a loose collection or
            // a user-editable reference is handled and stays until one of those branches sets it
            // again. While the first two loops run it is still empty.
            string previousXmlElementName = "";

            if (oldConfigModelElement.ToString() == newConfigModelElement.ToString())
            {
                return;
            }

            List<string> childElementsInBothNewAndOld = new List<string>();

            // A child name found only in the new element counts as a modification. Names present
            // in both are queued, once per new child, for the detailed comparison below.
            foreach (var newElement in newConfigModelElement.Elements())
            {
                //If the previous element was one of the "other_" editable ref model selects, skip this one
                if (newElement.Name.LocalName == previousXmlElementName)
                {
                    continue;
                }

                //See if there is a matching element in the old element
                if (oldConfigModelElement.Element(newElement.Name.LocalName) == null)
                {
                    //A new child element was added, so the parent config model has an ACQ breaking change
                    _logger.Trace($"Configuration Delta:  ConfigModel {configModelID} has modifications to the {_reference.XmlElementNameToPropertyName[newElement.Name.LocalName].Name} property.  This change is {(_reference.XmlElementNameToPropertyName[newElement.Name.LocalName].IsAcqBreaking ? "" : "not ")}ACQ breaking.{Environment.NewLine}Previous published XML:{Environment.NewLine}{Environment.NewLine + "NULL" + Environment.NewLine}New published XML:{Environment.NewLine}{Environment.NewLine + newElement.ToString()}");
                    // The child's element name is looked up in
                    // _reference.XmlElementNameToPropertyName, which supplies the friendly name
                    // and ACQ-breaking flag.
                    addModification(configModelID, newElement.Name.LocalName, delta);
                }
                else
                {
                    childElementsInBothNewAndOld.Add(newElement.Name.LocalName);
                }
            }

            //This won't catch the case where there are more old ones than new ones, but this is also a modification
            foreach (var oldElement in oldConfigModelElement.Elements().Where(e => !childElementsInBothNewAndOld.Contains(e.Name.LocalName)))
            {
                //If the previous element was one of the "other_" editable ref model selects, skip this one
                if (oldElement.Name.LocalName == previousXmlElementName)
                {
                    continue;
                }

                //See if there is a matching element in the new element
                if (newConfigModelElement.Element(oldElement.Name.LocalName) == null)
                {
                    //A new child element was removed, so the parent config model has an ACQ breaking change
                    _logger.Trace($"Configuration Delta:  ConfigModel {configModelID} has modifications to the {_reference.XmlElementNameToPropertyName[oldElement.Name.LocalName].Name} property.  This change is {(_reference.XmlElementNameToPropertyName[oldElement.Name.LocalName].IsAcqBreaking ? "" : "not ")}ACQ breaking.{Environment.NewLine}Previous published XML:{Environment.NewLine}{Environment.NewLine + oldElement.ToString() + Environment.NewLine}New published XML:{Environment.NewLine}{Environment.NewLine + "NULL"}");
                    addModification(configModelID, oldElement.Name.LocalName, delta);
                    continue;
                }
                else if (!childElementsInBothNewAndOld.Contains(oldElement.Name.LocalName))
                {
                    childElementsInBothNewAndOld.Add(oldElement.Name.LocalName);
                }
            }

            // Element(name) returns the first child with that name, so repeated names are only
            // handled fully by the loose collection branch.
            foreach (var childName in childElementsInBothNewAndOld)
            {
                var newChildElement = newConfigModelElement.Element(childName);

                //If the previous element was one of the "other_" editable ref model selects, skip this one
                if (newChildElement.Name.LocalName == previousXmlElementName)
                {
                    continue;
                }

                //Deal with all the different situations based on the name of the child element
                if (_looseCollectionPropertyElements.Contains(newChildElement.Name.LocalName))
                {
                    //This is a collection of items that can be in any order
                    var oldChildElement = oldConfigModelElement.Element(newChildElement.Name.LocalName);
                    // All same-named children on each side are serialized and joined in document
                    // order, and the two strings are compared. Example: three new <x> and three
                    // old <x> with identical text produce equal strings and no change.
                    string newElements = string.Join(Environment.NewLine, newConfigModelElement.Elements(newChildElement.Name.LocalName).Select(e => e.ToString()));
                    string oldElements = string.Join(Environment.NewLine, oldConfigModelElement.Elements(oldChildElement.Name.LocalName).Select(e => e.ToString()));
                    if (newElements != oldElements)
                    {
                        _logger.Trace($"Configuration Delta:  ConfigModel {configModelID} has modifications to the {_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].Name} property.  This change is {(_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].IsAcqBreaking ? "" : "not ")}ACQ breaking.{Environment.NewLine}Previous published XML:{Environment.NewLine}{Environment.NewLine + oldElements + Environment.NewLine}New published XML:{Environment.NewLine}{Environment.NewLine + newElements}");
                        addModification(configModelID, newChildElement.Name.LocalName, delta);
                    }
                    // Storing the collection name makes later queued entries with the same name
                    // get skipped, so the whole collection is reported at most once.
                    previousXmlElementName = newChildElement.Name.LocalName;
                }
                else if (_userEditableRefModelPropertyElements.Contains(newChildElement.Name.LocalName))
                {
                    //This is a reference model with the possibility of being user editable, and
                    //  it has a sibling element called "other_[xml element name]" that stores the 
                    //  name of the ref model.  If the "other_" version is not null, this is a user
                    //  edit and the comparison values should include both the selected ref model and
                    //  the value of the "other_" element.
                    string otherReferenceElementName = "other_" + newChildElement.Name.LocalName;
                    // Each side's string is the selected reference element plus its other_
                    // sibling, or nothing when the sibling is absent. A change to either part
                    // therefore counts as a change to this property.
                    var newModelString = newChildElement.ToString() + Environment.NewLine + newConfigModelElement.Element(otherReferenceElementName)?.ToString();
                    var oldModelString = oldConfigModelElement.Element(newChildElement.Name.LocalName).ToString() + Environment.NewLine + oldConfigModelElement.Element(otherReferenceElementName)?.ToString();
                    if (newModelString != oldModelString)
                    {
                        _logger.Trace($"Configuration Delta:  ConfigModel {configModelID} has modifications to the {_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].Name} User Editable Reference property.  This change is {(_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].IsAcqBreaking ? "" : "not ")}ACQ breaking.{Environment.NewLine}Previous published XML:{Environment.NewLine}{Environment.NewLine + oldModelString + Environment.NewLine}New published XML:{Environment.NewLine}{Environment.NewLine + newModelString}");
                        addModification(configModelID, newChildElement.Name.LocalName, delta);
                    }
                    // The following other_ entry is skipped because it was already compared
                    // together with its reference element.
                    previousXmlElementName = otherReferenceElementName;
                }
                else
                {
                    // Any other child is compared by its full serialized XML, attributes and
                    // nested content included.
                    var oldChildElement = oldConfigModelElement.Element(newChildElement.Name.LocalName);
                    if (newChildElement.ToString() != oldChildElement.ToString())
                    {
                        _logger.Trace($"Configuration Delta:  ConfigModel {configModelID} has modifications to the {_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].Name} property.  This change is {(_reference.XmlElementNameToPropertyName[newChildElement.Name.LocalName].IsAcqBreaking ? "" : "not ")}ACQ breaking.{Environment.NewLine}Previous published XML:{Environment.NewLine}{Environment.NewLine + oldChildElement.ToString() + Environment.NewLine}New published XML:{Environment.NewLine}{Environment.NewLine + newChildElement.ToString()}");
                        addModification(configModelID, newChildElement.Name.LocalName, delta);
                    }
                }
            }
        }

        /// <summary>
        /// Groups changes by model ID. Example: two changed properties on model M produce one
        /// ModifiedConfigModel for M whose ChangesMade holds both, in the order they were found.
        /// </summary>
        private void addModification(Guid modifiedModelID, string modifiedElementName, ConfigurationDeltaModel delta)
        {
            string friendlyName = _reference.XmlElementNameToPropertyName[modifiedElementName].Name;
            bool isAcqBreaking = _reference.XmlElementNameToPropertyName[modifiedElementName].IsAcqBreaking;
            var change = new ConfigModelChange { PropertyName = friendlyName, IsAcqBreaking = isAcqBreaking };

            if (delta.ModifiedConfigModels.ContainsKey(modifiedModelID))
            {
                delta.ModifiedConfigModels[modifiedModelID].ChangesMade.Add(change);
            }
            else
            {
                delta.ModifiedConfigModels.Add(modifiedModelID, new ModifiedConfigModel{ModelID = modifiedModelID, ChangesMade = new List<ConfigModelChange> { change }});
            }
        }

        /// <summary>
        /// A null UserEnteredValue counts as an empty string, so null versus "" is not a change.
        /// The selected reference model is compared by ID.
        /// </summary>
        private bool ueRefModelIsChanged(UserEditableReferenceModel workingModel, UserEditableReferenceModel releasedModel)
        {
            string workingModelText = workingModel.UserEnteredValue ?? "";
            string releasedModelText = releasedModel.UserEnteredValue ?? "";
            return refModelIsChanged(workingModel.SelectedRefModel, releasedModel.SelectedRefModel) || workingModelText != releasedModelText;

        }

        /// <summary>
        /// Both null means unchanged and exactly one null means changed. Otherwise only the IDs are
        /// compared, and other differences in the models are ignored.
        /// </summary>
        private bool refModelIsChanged(RefModel workingModel, RefModel releasedModel)
        {
            if (workingModel == null && releasedModel == null)
            {
                return false;
            }
            else if (workingModel == null || releasedModel == null)
            {
                return true;
            }
            if (workingModel.ID != releasedModel.ID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order is ignored. Example: working {A,B} and released {B,A} are unchanged, while working
        /// {A,C} and released {A,B} are changed because C has no match. Unlike the helpers below,
        /// both lists must be non-null.
        /// </summary>
        private bool configModelCollectionIsChanged(List<ConfigModel> workingModels, List<ConfigModel> releasedModels)
        {
            return (workingModels.Count() != releasedModels.Count()) || workingModels.Any(wm => releasedModels.All(rm => rm.ID != wm.ID));
        }

        /// <summary>
        /// Null collections are treated as empty, so null versus empty is unchanged. Otherwise the
        /// same count-then-ID rule applies as for config models.
        /// </summary>
        private bool refModelCollectionIsChanged(IEnumerable<RefModel> workingModels, IEnumerable<RefModel> releasedModels)
        {
            workingModels = workingModels ?? new List<RefModel>();
            releasedModels = releasedModels ?? new List<RefModel>();
            return (workingModels.Count() != releasedModels.Count()) || workingModels.Any(wm => releasedModels.All(rm => rm.ID != wm.ID));
        }

        /// <summary>
        /// Compares by value with the same rule. Example: working {1,2} and released {2,1} are
        /// unchanged, while {1,3} and {1,2} are changed.
        /// </summary>
        private bool int16CollectionIsChanged(IEnumerable<Int16> workingModels, IEnumerable<Int16> releasedModels)
        {
            workingModels = workingModels ?? new List<Int16>();
            releasedModels = releasedModels ?? new List<Int16>();
            return (workingModels.Count() != releasedModels.Count()) || workingModels.Any(wm => releasedModels.All(rm => rm != wm));
        }

        /// <summary>
        /// GUID collections follow the same null-as-empty, count, then membership comparison as the
        /// Int16 version.
        /// </summary>
        private bool guidCollectionIsChanged(IEnumerable<Guid> workingModels, IEnumerable<Guid> releasedModels)
        {
            workingModels = workingModels ?? new List<Guid>();
            releasedModels = releasedModels ?? new List<Guid>();
            return (workingModels.Count() != releasedModels.Count()) || workingModels.Any(wm => releasedModels.All(rm => rm != wm));
        }

        #endregion
    }
}
