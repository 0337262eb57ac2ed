using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigZip;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <seealso cref="CALLAREL.ElroDor.Interfaces.IWorkingConfigurationRepository" />
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        /// <summary>Compares the working and official released envelope definitions to determine whether the current
        /// installation has changed.</summary>
        /// <param name="workingModel">Working model.</param>
        /// <param name="releasedModel">Released model.</param>
        /// <returns></returns>
        private bool currentInstallationIsChanged(IInstallableConfigModel workingModel, IInstallableConfigModel releasedModel)
        {
            // No installation on either side counts as unchanged.
            if (workingModel.CurrentlyInstalledModel == null
                && releasedModel.CurrentlyInstalledModel == null)
                return false;
            // If only one side has an installation, or both do with different IDs, it counts as
            // changed. This compares IDs only, so edits inside the same installed model never
            // count as a change.
            if (workingModel.CurrentlyInstalledModel == null
                || releasedModel.CurrentlyInstalledModel == null
                || ((ConfigModel)workingModel.CurrentlyInstalledModel).ID != ((ConfigModel)releasedModel.CurrentlyInstalledModel).ID)
                return true;
            return false;
        }

        /// <summary>
        /// Adds the file to the archive if:
        /// - doesn't exist
        /// - exists but not same file data loaded (binary data, thumbnail etc)
        /// These files are referenced in <see cref="CallarelFileModel" /> (<see cref="CallarelFileModel.CallarelFileID" />) of config models - the
        /// id is updated if file data is archived.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="matchingFileFound">File data found flag.</param>
        private void addFileToArchiveForPublish(CallarelFileModel file, out bool matchingFileFound)
        {
            config_release_file_archive archivedFile;
            // Kept before AddOrGet runs, because the branch below may overwrite
            // file.CallarelFileID with the archive id while the tracked row still has to be found
            // under the old key.
            var copiedFileId = file.CallarelFileID;  // Copy because we may have to update for new

            // load all the file data if not loaded.
            if (file.FileData == null)
                _fileRepository.LoadCallarelFileData(file, true, true);

            // add the file
            var result = _fileRepository.AddOrGet(file, out archivedFile, _cfeContext);

            // force add the file id and name to the callarel_file data if was previously added - otherwise it's in the
            // `config_release_file_archive` which is not what we want for the Working InstallationPackage - this
            // is required for files on the Working InstallationPackage.
            if (result == AddOrGetResult.ExstgFileFound)
            {
                // Looked up by the pre-call id, so this finds the row as it was before any
                // repointing in this method.
                var callarelFile = _cfeContext.callarel_file.Find(copiedFileId);
                var callarelFileModified = false;
                // With no tracked row to repoint, the method logs and returns with
                // matchingFileFound false, even though AddOrGet did match, and FileStore is left
                // as it was.
                if (callarelFile == null)
                {
                    _logger.Error("Error adding file to archive for publish: {0}.", file?.FileName);
                    matchingFileFound = false;
                    return;
                }

                // Only reached when AddOrGet did not add a new archive row, so archivedFile is the
                // existing match. A tracked row keeps its key, so the working package takes the
                // callarel_file row under the archived id (added with the same data if there is
                // none), and the in-memory model is repointed at the archived id and name.
                if (callarelFile.callarel_file_id != archivedFile.archive_file_id)
                {
                    callarelFile = _cfeContext.callarel_file.Find(archivedFile.archive_file_id) ?? _cfeContext.callarel_file.Add(new callarel_file { callarel_file_id = archivedFile.archive_file_id, file_name = archivedFile.archive_file_name, file_data = callarelFile.file_data, file_data1 = callarelFile.file_data1 });
                    file.CallarelFileID = archivedFile.archive_file_id;
                    file.FileName = archivedFile.archive_file_name;
                }
                if (callarelFile.file_name != archivedFile.archive_file_name)
                {
                    callarelFile.file_name = archivedFile.archive_file_name;
                    file.FileName = archivedFile.archive_file_name;
                    callarelFileModified = true;
                }
                // A thumbnail is copied only when the archive has non-empty bytes and the working
                // row has none, so an existing working thumbnail is never overwritten. This copy
                // does not set callarelFileModified.
                if (archivedFile.file_data1 != null && archivedFile.file_data1.binary_data.Length > 0)
                {
                    if (callarelFile.file_data1 == null || callarelFile.file_data1.binary_data.Length == 0)
                    {
                        callarelFile.file_data1 = archivedFile.file_data1;
                        file.ThumbnailData = archivedFile.file_data1.binary_data;
                        file.ThumbnailSize = archivedFile.file_data1.file_size;
                    }
                }

                // The entity is marked Modified only when the name changed; a thumbnail-only
                // change relies on the context's own change tracking.
                if (callarelFileModified)
                    _cfeContext.Entry(callarelFile).State = System.Data.Entity.EntityState.Modified;

                // ensure our in memory model doesn't point to file path as it's not needed in our DB.
                file.FileStore = CallarelFileStore.None;
            }

            // Set flag to indicate whether an existing matching file was found rather than added as new
            matchingFileFound = (result == AddOrGetResult.ExstgFileFound); // false if added as new or on error.
        }

        /// <summary>
        /// Sets the current inst relationships.
        /// </summary>
        /// <param name="newOrModifiedInst">The new or modified inst.</param>
        private void setCurrentInstRelationships(DeviceInstallationModel newOrModifiedInst)
        {
            // sets the installation relationships if necessary (i.e. if not removal date set for installation
            // and a relationship is missing or relationship needs updating if the device physical or sensor interface
            // has changed)

            // if it's not a removal date, confirm relationships are setup
            var addOrReplaceFlag = !newOrModifiedInst.RemovalDate.HasValue;

            // -- sensor interface to physical device
            // datasets should contain an instalation push via the sensorinterface.CurrentInstallation so lets confirm
            var sensorToPhysicalRelationship = newOrModifiedInst.SensorInterface.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);

            if (sensorToPhysicalRelationship == null)
            {
                // An installation with a removal date never creates a missing link; only an active
                // installation adds one.
                if(addOrReplaceFlag)
                    newOrModifiedInst.SensorInterface.Relationships.Add(
                        new RelationshipModel(newOrModifiedInst.PhysicalDevice, RelationshipType.CurrentInstallation, 0, String.Empty));
            }
            else
            {
                // Active installation: a link that points at another device is repointed. Removed
                // installation: the link is dropped only when it still points at this
                // installation's device, so a link already moved to another device is kept.
                if(addOrReplaceFlag && sensorToPhysicalRelationship.RelatedConfigModel.ID != newOrModifiedInst.PhysicalDevice.ID)
                    sensorToPhysicalRelationship.RelatedConfigModel = newOrModifiedInst.PhysicalDevice;
                else if(!addOrReplaceFlag && sensorToPhysicalRelationship.RelatedConfigModel.ID == newOrModifiedInst.PhysicalDevice.ID)
                    newOrModifiedInst.SensorInterface.Relationships.Remove(sensorToPhysicalRelationship);
            }
            // -- physical device to sensor interface (vice-versa of above, however if installation dataset doesn't
            // have physical side processed it wouldnt see installation via the sensorinterface - so do anyway).
            var physicalToSensorRelationship = newOrModifiedInst.PhysicalDevice.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);

            // The physical side gets the same treatment on its own, because a dataset may carry
            // the installation only through the sensor interface and the two ends must not be left
            // out of step.
            if (physicalToSensorRelationship == null)
            {
                if (addOrReplaceFlag)
                    newOrModifiedInst.PhysicalDevice.Relationships.Add(
                        new RelationshipModel(newOrModifiedInst.SensorInterface, RelationshipType.CurrentInstallation, 0, String.Empty));
            }
            else
            {
                // This mirrors the sensor-side rule, but the check is against the sensor interface
                // ID.
                if (addOrReplaceFlag && physicalToSensorRelationship.RelatedConfigModel.ID != newOrModifiedInst.SensorInterface.ID)
                    physicalToSensorRelationship.RelatedConfigModel = newOrModifiedInst.SensorInterface;
                else if (!addOrReplaceFlag && physicalToSensorRelationship.RelatedConfigModel.ID == newOrModifiedInst.SensorInterface.ID)
                    newOrModifiedInst.PhysicalDevice.Relationships.Remove(physicalToSensorRelationship);
            }
        }

        /// <summary>
        /// Once working initial datasets saved - perform a deletion of existing SAMOS defs
        /// </summary>
        /// <returns></returns>
        private List<ConfigModel> deleteSAMOSDerivedDefinitions()
        {
            // get all SAMOS derived interfaces, their dependants relationshipped event/byte/parse map defs
            // note we have to gather the parents and specifically query descendants as constraints are not imposed
            // by entity services.
            var interfaces = ((DeviceConfigurationModel) WorkingDeviceConfiguration).ConfigModels.Values
                             .Where(cm => cm is SamosDerivedInterfaceModel).ToList();
            // Returns every model it deleted: each interface, followed by its method children and
            // grandchildren. Duplicates are possible if a child is shared.
            var retList = new List<ConfigModel>();
            foreach (var samosInterface in interfaces)
            {
                // The interface is deleted before its children are read. The children are still
                // reached through its in-memory Relationships, which this code does not clear.
                DeleteWorkingConfigModel(samosInterface);
                retList.Add(samosInterface);

                // The database does not cascade these deletes, so children are collected by hand
                // through Method relationships, down two levels only. For example, 1 interface
                // with 2 methods and 3 grandchildren each gives 1 + 2 + 6 = 9 deletions.
                var childrenOfInterface = samosInterface.Relationships
                    .Where(r => r.Type == RelationshipType.Owner).Select(r => r.RelatedConfigModel).ToList();
                var childrenChildren = childrenOfInterface.Select(mDef => mDef.Relationships
                        .Where(r => r.Type == RelationshipType.Owner).Select(r => r.RelatedConfigModel).ToList())
                    .SelectMany(c => c).ToList();
                // remove all the children - they'll also be deleted anyway
                foreach (var orphanDef in childrenOfInterface.Concat(childrenChildren))
                {
                    DeleteWorkingConfigModel(orphanDef);
                    retList.Add(orphanDef);
                }
            }

            return retList;
        }

        /// <summary>
        /// Template SAMOS derived interfaces are saved to entity db so the installation dataset can be loaded
        /// with a potential firmware version number built to match the template. After working datasets
        /// are saved (installation/physicaldevice etc) - we delete the template parse map defs so the real
        /// ones can be looked up and added through familiar process to ensure the logging conversion can be
        /// performed later on. Here we reset the SAMOS interfaces back to their existing (or new) state in
        /// the UI model handling removal of other UI artifacts (orphaned events etc).
        /// </summary>
        /// <param name="samosInterfaces">The samos interfaces.</param>
        private void resetReloadedSamosInterfaces(ref List<SamosDerivedInterfaceModel> samosInterfaces)
        {
            // Changes only the UI models in the list. The ref on the list is never reassigned
            // here.
            foreach (var samosInterface in samosInterfaces)
            {
                // only reset those that were active prior to save
                if (samosInterface.State == CallarelModelState.Modified)
                {
                    // Only interfaces in the Modified state are reset. Interfaces in any other
                    // state, and their definitions, keep their current state.
                    samosInterface.State = CallarelModelState.Active; // triggers modifieds -> actives to its mapdefs

                    // reset the UI model only - leaving entity model alone - it'll be reverted/alive with beginworkingconfigurationedit.
                    // ref the UIconverter.UIeventModelToModel - DON'T remove these, the child event defs must be gathered by the UI when saving
                    // as its entityDef != UIDef so we can't check for an empty UI child set & parent entitydef childset.
                    foreach (var mapDef in samosInterface.MessageDefinitions.ToList())
                    {
                        // Every map definition and data field definition is forced to Active,
                        // whatever state it had before. Iterating over ToList copies means a state
                        // setter that alters these collections cannot break the loop.
                        mapDef.State = CallarelModelState.Active;
                        // reset UI state to active
                        foreach (var dataFieldDef in mapDef.DataFieldDefinitions.ToList())
                        {
                            dataFieldDef.State = CallarelModelState.Active;
                        }
                    }
                }
            }
        }
    }
}
