/*
 * Extends the working-configuration repository with installation removal, message-definition
 * creation, working-status bookkeeping, filtered queries, file deduplication and Zip Ship import.
 * The queries and file methods read the in-memory WorkingDeviceConfiguration, so it must be set
 * before they are called. The status lives in the ship row and is reached two ways: through a
 * short-lived callarelEntities context, which writes it, and through the long-lived _cfeContext,
 * which reads it and is refreshed to match. Zip import first stores the archive's files under
 * fresh IDs and rewrites the XML to point at them. It then inflates the XML into a model marked
 * Import and swaps it in as the working configuration, undoing the file rows and status if
 * inflation fails.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Helpers;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigZip;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Interfaces = CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.ElroDor.Repositories_EF
{
   public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
   {
      #region installation handling

      public void DeleteDeviceInstallation(DeviceInstallationModel model)
      {
         // The model is marked deleted and moved from the active dictionary into the deleted one,
         // then detached from the installation histories of both its sensor interface and its
         // physical device.
         model.State = CallarelModelState.Deleted;

         WorkingDeviceConfiguration.DeviceInstallationModels.Remove(model.DeviceInstallationID);
         // The guard lets a second delete of the same installation ID pass without throwing on
         // Add; the first stored model is kept.
         if (!WorkingDeviceConfiguration.DeletedDeviceInstallationModels.ContainsKey(model.DeviceInstallationID))
            WorkingDeviceConfiguration.DeletedDeviceInstallationModels.Add(model.DeviceInstallationID, model);

         ((List<DeviceInstallationModel>)((Interfaces::IInstallableConfigModel)model.SensorInterface).InstallationHistory).Remove(model);
         ((List<DeviceInstallationModel>)((Interfaces::IInstallableConfigModel)model.PhysicalDevice).InstallationHistory).Remove(model);

         // Only an installation with no removal date is the current one, so only then is the first
         // CurrentInstallation relationship dropped from each end; removed installations keep
         // their relationships untouched.
         if (!model.RemovalDate.HasValue)
         {
            var rmTemp = model.SensorInterface.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
            model.SensorInterface.Relationships.Remove(rmTemp);

            rmTemp = model.PhysicalDevice.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
            model.PhysicalDevice.Relationships.Remove(rmTemp);
         }
         
      }

      #endregion

      /// <summary>
      /// The loader is built around a throwaway DeviceConfigurationModel that carries only the
      /// parent's Ship. The new definition and its data field definitions are registered in the
      /// working configuration only when ConfigModels exists; otherwise the definition is just
      /// returned.
      /// </summary>
      public NmeaMessageDefModel AddNmeaMessageDef(string sentenceLabel, string displayName, SensorInterfaceModel parentInterface, int[] nmeaDataFieldPosToAdd = null)
      {
         var dcLoader = new DeviceConfigurationLoader(new DeviceConfigurationModel(){Ship = parentInterface.Ship}, _appSettings);

         var nmeaMsgDef = dcLoader.AddNmeaMessageDef(sentenceLabel, displayName, parentInterface, nmeaDataFieldPosToAdd);
         
         if (WorkingDeviceConfiguration?.ConfigModels != null)
         {
            // A missing parent is treated as recoverable: it is logged and registered first, so
            // the new definition never sits in ConfigModels without its interface.
            if (!WorkingDeviceConfiguration.ConfigModels.ContainsKey(parentInterface.ID))
            {
               _logger.Error($"Adding a new NMEA Message Def but the parent Interface is not in the configuration.  Adding the parent Interface {parentInterface.Name} ({parentInterface.ID}).  Error is non-fatal, but should be investigated.");
               AddWorkingConfigModel(parentInterface);
            }

            AddWorkingConfigModel(nmeaMsgDef);
            
            // Each data field definition is registered separately, since registering the message
            // definition does not register its children here.
            foreach (var dfd in nmeaMsgDef.DataFieldDefinitions)
               AddWorkingConfigModel(dfd);
         }
         return nmeaMsgDef;
      }

      public ConfigModelTemplateModel GetConfigModelTemplate(string sentenceLabel)
      {
         // Static lookup on the loader; no repository or working-configuration state is used.
         return DeviceConfigurationLoader.GetConfigModelTemplate(sentenceLabel);
      }

      /// <summary>
      /// Unlike AddNmeaMessageDef, the loader gets an empty DeviceConfigurationModel with no Ship.
      /// The new definition is registered only if the parent is already in ConfigModels, and a
      /// missing parent is not added.
      /// </summary>
      public DerivedMessageDefModel AddDerivedMessageDef(DerivedInterfaceModel parentInterface)
      {
         var dcLoader = new DeviceConfigurationLoader(new DeviceConfigurationModel(), _appSettings);

         var derivedMsgDef = dcLoader.AddDerivedMessageDef(parentInterface);

         if (WorkingDeviceConfiguration?.ConfigModels != null
            && WorkingDeviceConfiguration.ConfigModels.ContainsKey(parentInterface.ID))
         {
            AddWorkingConfigModel(derivedMsgDef);
         }
         return derivedMsgDef;
      }

      public void SerializeState()
      {
         // Any unsaved data change moves the stored status to Edit before the state manager
         // persists this repository.
         if (WorkingDeviceConfiguration.HasDataChanges)
            SetConfigStatus(ConfigurationStatus.Edit);

         _stateManager.SerializeState(this);
      }

      public ConfigurationStatus GetConfigStatus()
      {
         // Edit is the fallback: if the lookup throws, including when Find returns null and the
         // property access fails, the error is logged and Edit is returned.
         int status = (int)ConfigurationStatus.Edit;

         try
         {
            status = _cfeContext.ship.Find(_shipID).working_configuration_status_id;
         }
         catch (Exception exc)
         {
            _logger.Error(exc, "Working Configuration status error: ");
         }

         // Casting an int that matches no ConfigurationStatus member still succeeds, and ToString
         // then prints the bare number.
         _logger.Trace($"Working Configuration status in database for ship {_shipID} is {status}  ({((ConfigurationStatus)status).ToString()}).");

         return (ConfigurationStatus)status;
      }

      public void SetConfigStatus(ConfigurationStatus status)
      {
         _logger.Trace("Setting working_configuration_status_id in ship table to " + status.ToString());

         // Writing through a fresh context means SaveChanges commits only this one field, not
         // changes pending in _cfeContext.
         using (var ctx = new callarelEntities())
         {
            // An unchanged value skips the save entirely.
            if (ctx.ship.Find(_shipID).working_configuration_status_id != (int)status)
            {
               ctx.ship.Find(_shipID).working_configuration_status_id = (int)status;
               ctx.SaveChanges();
            }

            // If _cfeContext still holds the old value, a StoreWins refresh reloads that ship
            // entity from the database. Any unsaved edits to the ship in _cfeContext are
            // overwritten.
            if(_cfeContext.ship.Find(_shipID).working_configuration_status_id != ctx.ship.Find(_shipID).working_configuration_status_id)
            { 
               ((IObjectContextAdapter)_cfeContext).ObjectContext.Refresh(System.Data.Entity.Core.Objects.RefreshMode.StoreWins, _cfeContext.ship.Find(_shipID));
            } 
         };
      }

      /// <summary>
      /// Changes only the entity tracked by _cfeContext; nothing reaches the database until
      /// _cfeContext.SaveChanges, as ImportZipShip's rollback calls.
      /// </summary>
      private void setConfigStatusLocal(ConfigurationStatus status)
      {
         if (_cfeContext.ship.Find(_shipID).working_configuration_status_id != (int)status)
            _cfeContext.ship.Find(_shipID).working_configuration_status_id = (int)status;
      }

      /// <summary>
      /// Top-level physical devices with a Type are reduced to distinct type names, sorted with the
      /// default string comparer.
      /// </summary>
      public IEnumerable<string> GetTopLevelPhysicalDeviceTypes()
      {
         return WorkingDeviceConfiguration.TopLevelModels
                            .Where(m => m is PhysicalDeviceModel)
                            .Cast<PhysicalDeviceModel>()
                            .Where(d => d.Type != null)
                            .Select(d => d.Type.SelectedRefModel.Name)
                            .Distinct()
                            .OrderBy(t => t);
      }

      public IEnumerable<string> GetInstalledPhysicalDeviceTypes()
      {
         // Unlike GetTopLevelPhysicalDeviceTypes, this scans every config model, not just
         // top-level ones, and keeps only installed devices.
         return WorkingDeviceConfiguration.ConfigModels.Values
            .Where(m => m is PhysicalDeviceModel && m is Interfaces::IInstallableConfigModel && ((Interfaces::IInstallableConfigModel)m).IsInstalled)
            .Cast<PhysicalDeviceModel>()
            .Where(d => d.Type != null)
            .Select(d => d.Type.SelectedRefModel.Name)
            .Distinct()
            .OrderBy(t => t);
      }

      public IEnumerable<PhysicalDeviceModel> GetPhysicalDevices(string physDeviceType)
      {
         // Matching is exact and case-sensitive on the selected type name; devices with no Type or
         // SelectedRefModel never match, and results follow DisplayOrder.
         return WorkingDeviceConfiguration.TopLevelModels
                            .Where(m => m is PhysicalDeviceModel)
                            .Cast<PhysicalDeviceModel>()
                            .Where(m => m.Type?.SelectedRefModel != null && m.Type.SelectedRefModel.Name == physDeviceType)
                            .OrderBy(m => m.DisplayOrder);
      }

      public IEnumerable<SensorInterfaceModel> GetNotInstalledSensorInterfaces()
      {
         // Derived interfaces are excluded, and a sensor interface that does not implement
         // IInstallableConfigModel counts as not installed.
         return WorkingDeviceConfiguration.TopLevelModels
            .Where(m => m is SensorInterfaceModel && !(m is DerivedInterfaceModel))
            .Cast<SensorInterfaceModel>()
            .Where(m => m is Interfaces::IInstallableConfigModel && !((Interfaces::IInstallableConfigModel)m).IsInstalled
                        || !(m is Interfaces::IInstallableConfigModel))
            .OrderBy(m => m.DisplayOrder);
      }

      public IEnumerable<SensorInterfaceModel> GetInstalledSensorInterfaces(string physDeviceType)
      {
         // The installed counterpart is cast to PhysicalDeviceModel to read its type name. The &&
         // chain short-circuits, so interfaces that are not installable or not installed never
         // reach the cast.
         return WorkingDeviceConfiguration.TopLevelModels
                            .Where(m => m is SensorInterfaceModel && !(m is DerivedInterfaceModel))
                            .Cast<SensorInterfaceModel>()
                            .Where(si => si is Interfaces::IInstallableConfigModel
                                       && ((Interfaces::IInstallableConfigModel)si).IsInstalled
                                       && ((PhysicalDeviceModel)((Interfaces::IInstallableConfigModel)si).CurrentlyInstalledModel).Type != null
                                       && ((PhysicalDeviceModel)((Interfaces::IInstallableConfigModel)si).CurrentlyInstalledModel).Type.SelectedRefModel.Name == physDeviceType)
                            .OrderBy(m => m.DisplayOrder);
      }

      public IEnumerable<DerivedInterfaceModel> GetDerivedInterfaces()
      {
         // SAMOS derived interfaces are left out here and served by GetSamosDerivedInterfaces.
         return WorkingDeviceConfiguration.TopLevelModels
            .Where(m => m is DerivedInterfaceModel && !(m is SamosDerivedInterfaceModel))
            .Cast<DerivedInterfaceModel>()
            .OrderBy(di => di.DisplayOrder);
      }

      public IEnumerable<SamosDerivedInterfaceModel> GetSamosDerivedInterfaces()
      {
         // The query is deferred, so the returned sequence re-runs on every enumeration. The
         // IsReadOnly flags below are set on the model objects themselves, so they still hold when
         // the caller enumerates again.
         var models = WorkingDeviceConfiguration.TopLevelModels
            .Where(m => m is SamosDerivedInterfaceModel)
            .Cast<SamosDerivedInterfaceModel>()
            .OrderBy(di => di.DisplayOrder);

         foreach (var samosModel in models)
         {
            // The interface, each message definition and each calculated data field definition are
            // locked, three levels deep.
            samosModel.IsReadOnly = true;
            foreach (var msgDef in samosModel.MessageDefinitions)
            {
               var msgDefTemp = (ConfigModel)msgDef;
               msgDefTemp.IsReadOnly = true;

               // Every message definition of a SAMOS interface is cast to DerivedMessageDefModel,
               // and any other type throws InvalidCastException here.
               foreach (var dfDef in ((DerivedMessageDefModel)msgDefTemp).CalcResultDataFieldDefs)
               {
                  dfDef.IsReadOnly = true;
               }
            }
         }
         return models;
      }

      public bool ConvertConfigurationXml(ref XDocument configXml, ref string userFeedback)
      {
         // The converter works against this repository. The XML may be replaced through the ref
         // parameter, and its feedback is appended to userFeedback rather than replacing it.
         var converter = new ConfigurationReleaseConverter(this, _fileRepository, _appSettings);
         var valid = converter.ConvertConfigurationXml(ref configXml);

         userFeedback += converter.ConversionUserFeedback;

         return valid;
      }

      public void ConvertAllConfigurationReleases()
      {
         // Same converter setup as ConvertConfigurationXml, applied to every stored release.
         var converter = new ConfigurationReleaseConverter(this, _fileRepository, _appSettings);

         converter.ConvertAllReleases();
      }

      /// <summary>
      /// Deduplicates by SHA-1 hash against the files already in the working configuration. On a
      /// match, the caller's object takes on the existing file's identity and contents and nothing
      /// is added. With no match, the file is added under its own ID.
      /// </summary>
      public void AddOrGetCallarelFile(CallarelFileModel file, out bool matchingFileFound)
      {
         var addOrGetResult = AddOrGetResult.Created;
         var hash = file.Sha1Hash;

         // A hash is computed only when missing, and this needs FileData to be non-null. For
         // example, a file with no hash but 10 bytes of data gets hashed and stored on the model
         // before matching.
         if (string.IsNullOrEmpty(hash) && file.FileData.Length > 0)
            hash = file.Sha1Hash = ReferenceModel.GetSha1Hash(file.FileData);

         var existingFile = WorkingDeviceConfiguration.CallarelFileModels.Values.FirstOrDefault(f => f.Sha1Hash == hash);

         if (existingFile != null)
         {
            addOrGetResult = AddOrGetResult.ExistingFileFound;
            // ToArray copies the byte arrays, so the caller's model and the existing one do not
            // share buffers.
            if (existingFile.FileData != null) file.FileData = existingFile.FileData.ToArray();
            file.FileName = existingFile.FileName;
            file.FileSize = existingFile.FileSize;
            file.FileStore = existingFile.FileStore;
            file.CallarelFileID = existingFile.CallarelFileID;
            file.Sha1Hash = existingFile.Sha1Hash;
            if (existingFile.ThumbnailData != null) file.ThumbnailData = existingFile.ThumbnailData.ToArray();
            file.ThumbnailSize = existingFile.ThumbnailSize;
         }

         // Only a file with no match is added, keyed by its own CallarelFileID; a duplicate ID throws.
         if (addOrGetResult == AddOrGetResult.Created)
            WorkingDeviceConfiguration.CallarelFileModels.Add(file.CallarelFileID, file);

         matchingFileFound = (addOrGetResult != AddOrGetResult.Created);
      }

      public void LoadCallarelFileData(CallarelFileModel fileModel, bool loadFileData, bool loadThumbnailData)
      {
         // Each part loads only when it is requested and not already present. For example, asking
         // for both when FileData is set loads just the thumbnail.
         bool loadFile = false,  loadTn = false;
         if(loadFileData && fileModel.FileData == null)
            loadFile = true;
         if (loadThumbnailData && fileModel.ThumbnailData == null)
            loadTn = true;

         // Nothing requested is missing, so the file repository is not called.
         if (!loadFile && !loadTn) return;

         _fileRepository.LoadCallarelFileData(fileModel, loadFile, loadTn);

      }

      public void GetDataFromDiskFile(string filePathAndName, out FileInfo fileInfo, out byte[] fileData, out byte[] thumbnailData)
      {
         // Delegates to ZipBase, which fills all three outputs from the file on disk.
         ZipBase.GetDataFromDiskFile(filePathAndName, _logger, out fileInfo, out fileData, out thumbnailData);
      }

      public void SaveFileToConfigState(CallarelFileModel fileToSave)
      {
         // Fails fast with an explicit message instead of the runtime's own null dereference.
         if(_stateManager == null)
            throw new NullReferenceException("Attempting to save a new file to the Configuration State when the Configuration State Manager is null.");

         _stateManager.SaveFileToState(fileToSave);
      }

      public bool ImportZipShip(string zipShipToImport, out bool zipShipValid, ref string userFeedback)
      {
         // Returns false with feedback when the ship has configuration rows, when the archive is
         // invalid, or when any step throws. zipShipValid separately reports archive validity and
         // stays false if the archive was never read.
         zipShipValid = false;
         // Ship must be loaded before this function is called
         var shipCode = _reference.Ships[_shipID].ShipCode;

         // Kept so the rollback below can restore the status that held before the import.
         var whatTheCfgStatusWas = GetConfigStatus();

         // Any sensor interface or physical device row for this ship in the database blocks the
         // import.
         if (_cfeContext.sensor_interface.Any(i => i.ship_id == _shipID) || _cfeContext.physical_device.Any(d => d.ship_id == _shipID))
         {
            var errStr = "Cannot import Zip Ship:  the working configuration for ship " + shipCode + " must be cleared first.";
            _logger.Error(errStr);
            userFeedback += errStr + Environment.NewLine;
            return false;
         }

         try
         {
            _logger.Trace("Unpacking the Zip Ship file.");
            using (var zipShip = new ZipShip(_fileRepository))
            {
               zipShip.LoadZip(zipShipToImport);

               zipShipValid = zipShip.IsValid;

               if (!zipShip.IsValid)
               {
                  var errStr = "Zip Ship file is invalid and cannot be imported.";
                  _logger.Info(errStr);
                  userFeedback += errStr + Environment.NewLine;
                  return false;
               }

               _logger.Trace("Adding CALLAREL Files to the Configuration File Store.");
               var newCallarelFileIDs = new List<Guid>();

               // Each imported file first gets a fresh CallarelFileID and the XML is repointed to it,
               // so no archive ID can collide with an existing row; if AddOrGet then matches an
               // existing file by content, the XML is repointed a second time to that file's ID.
               foreach (var file in zipShip.CallarelFiles)
               {
                  // back-up CallarelFileID	
                  var origFileID = file.CallarelFileID;
                  // get new CallarelFileID
                  var matchFileID = Guid.NewGuid();
                  // set new CallarelFileID in file
                  file.CallarelFileID = matchFileID;
                  // find and update any references to this file in the Config XML
                  updateFileInXml(zipShip.ConfigXmlDocument, zipShip.IsPreVersion5ZipShip, origFileID, file);
                  // The XML now references the fresh ID, so that ID becomes the key for the second
                  // rewrite. For example, archive ID A becomes fresh N, and the XML goes A to N.
                  // If AddOrGet then matches stored file E, the XML goes N to whatever ID the file
                  // carries after the call.
                  origFileID = matchFileID;

                  callarel_file newDalFile;
                  var result = _fileRepository.AddOrGet(file, out newDalFile, _cfeContext);

                  // Only newly created rows are recorded for rollback, so existing files matched
                  // by content are never deleted on failure.
                  if (result == AddOrGetResult.Created)
                     newCallarelFileIDs.Add(file.CallarelFileID);

                  if (result == AddOrGetResult.ExistingFileFound)
                  {
                     _logger.Trace("Matching file found for CallarelFileID {0} in the ZipShip.  Matching file's CallarelFileID is {1}", origFileID, file.CallarelFileID);

                     // find and update any references to this file in the Config XML
                     updateFileInXml(zipShip.ConfigXmlDocument, zipShip.IsPreVersion5ZipShip, origFileID, file);
                  }
               }

               // One save commits all added files before the XML is inflated; if inflation fails,
               // the catch deletes them and saves again.
               _cfeContext.SaveChanges();

               WorkingConfigurationModel workingConfigModel = null;

               try
               {
                  // Old archives are converted first; the converted document replaces the
                  // archive's own, and the converter's messages are added to userFeedback.
                  if (zipShip.IsPreVersion5ZipShip)
                  {
                     var tempStr = "Zip Ship is a pre-version 5 format." + Environment.NewLine
                                   + "Converting Device Configuration XML to the current version.";
                     _logger.Trace(tempStr);
                     userFeedback += tempStr + Environment.NewLine;
                     var xmlTemp = zipShip.ConfigXmlDocument;
                     ConvertConfigurationXml(ref xmlTemp, ref userFeedback);

                     zipShip.ConfigXmlDocument = xmlTemp;
                  }

                  // The root must carry ship_code; a missing attribute throws, which triggers the
                  // file rollback and then a false return.
                  var shipCodeFromZip = zipShip.ConfigXmlDocument.Root.Attribute("ship_code").Value;
                  var configIsFromOtherShip = getShipID(shipCodeFromZip) != _shipID;

                  // An archive from another ship is retagged with the current ship's code, and the
                  // flag tells GetDeviceConfigFromXml that the source differs.
                  if (configIsFromOtherShip)
                  {
                     _logger.Trace("Zip Ship is from a ship other than the current ship.");
                     zipShip.ConfigXmlDocument.Root.SetAttributeValue("ship_code", shipCode);
                  }

                  _logger.Info("Inflating the processed Configuration XML from the Zip Ship into the Working Configuration.");
                  userFeedback += "Importing Zip Ship data." + Environment.NewLine;
                  var zipShipImportModel = GetDeviceConfigFromXml(zipShip.ConfigXmlDocument, configIsFromOtherShip, false);

                  // set the file store on all files to database & set all configs & installs to import
                  foreach (var fileModel in zipShipImportModel.CallarelFileModels.Values)
                     fileModel.FileStore = CallarelFileStore.Configuration;

                  foreach (var model in zipShipImportModel.ConfigModels.Values)
                     model.State = CallarelModelState.Import;

                  foreach (var model in zipShipImportModel.DeviceInstallationModels.Values)
                     model.State = CallarelModelState.Import;
                  
                  workingConfigModel = new WorkingConfigurationModel(zipShipImportModel);

                  // Edit is written to the database before the new model is swapped in, so a
                  // failure up to here is undone by the catch.
                  SetConfigStatus(ConfigurationStatus.Edit);
               }
               catch (Exception)
               {
                  //remove callarel files on error
                  foreach (var fileID in newCallarelFileIDs)
                     _fileRepository.Delete(fileID, _cfeContext);

                  // The pre-import status goes back through _cfeContext, saved together with the
                  // file deletions, before the exception is rethrown to the outer handler, which
                  // reports it and returns false.
                  setConfigStatusLocal(whatTheCfgStatusWas);
                  _cfeContext.SaveChanges();
                  throw;
               }

               // This call sits outside the rollback block, so if it throws, the outer handler
               // returns false but keeps the new files and the Edit status.
               SetWorkingConfiguration(workingConfigModel);

            } // using (var zipShip = new ZipShip(_fileRepository))

         }
         catch (Exception exc)
         {
            _logger.Error(exc, "Error encountered attempting to import the Zip Ship file.");
            userFeedback += "Error encountered attempting to import the Zip Ship file:" + Environment.NewLine
                            + exc.Message + Environment.NewLine;
            return false;
         }

         _logger.Info("Zip Ship import successful.");
         userFeedback += "Zip Ship import successful.";
         return true;
      }

      /// <summary>
      /// Update all references in the Config XML to the file with the original CallarelFileID so they point to the matching file
      /// </summary>
      /// <param name="configXml"></param>
      /// <param name="isPreVersion5"></param>
      /// <param name="originalFileID"></param>
      /// <param name="matchingFile"></param>
      private void updateFileInXml(XDocument configXml, bool isPreVersion5, Guid originalFileID, CallarelFileModel matchingFile)
      {
         if (isPreVersion5)
         {
            // Guid.Parse throws on a missing or malformed FileID, which aborts the whole import;
            // pre-version 5 archives use CALLARELFile and FileID names, later ones callarel_file and
            // callarel_file_id.
            foreach (var element in configXml.Descendants("CALLARELFile").Where(f => Guid.Parse(f.Attribute("FileID").Value) == originalFileID))
            {
               // Pre-version 5 elements carry only an ID attribute and a FileName child, so only
               // these two are repointed.
               element.SetAttributeValue("FileID", matchingFile.CallarelFileID);
               element.SetElementValue("FileName", matchingFile.FileName);
            }
         }
         else
         {
            // Current-format elements also hold file_size and sha1_hash, which are rewritten so
            // the element describes the matching file. SetElementValue adds any child that is
            // absent, and elements with other IDs are left untouched.
            foreach (var element in configXml.Descendants("callarel_file").Where(f => Guid.Parse(f.Attribute("callarel_file_id").Value) == originalFileID))
            {
               element.SetAttributeValue("callarel_file_id", matchingFile.CallarelFileID);
               element.SetElementValue("file_name", matchingFile.FileName);
               element.SetElementValue("file_size", matchingFile.FileSize);
               element.SetElementValue("sha1_hash", matchingFile.Sha1Hash);
            }
         }
      }
   }
}
