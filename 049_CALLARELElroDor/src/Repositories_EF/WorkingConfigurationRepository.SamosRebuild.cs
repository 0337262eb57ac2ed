/*
 * Rebuilds the SAMOS-derived definitions of the working device configuration from its data field
 * definitions, then writes the result through the master config-model repository. One method
 * gathers the existing SamosDerivedInterfaceModel entries and runs a scalar pass over categories
 * that carry a SAMOS designator. It then runs vector-average passes that pair speed and direction
 * fields sharing a MessageDefId. Each pass hands its candidates to helpers that append to shared
 * add, update and delete lists while consulting one list of existing interfaces. Only after
 * reindexing are the lists persisted: deletions first, then updates and additions not also queued
 * for deletion.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {

        #region SAMOS
        /// <summary>
        /// The SAMOS designator of a field's data field category (null when the category has none).
        /// </summary>
        private static string samosCategoryDesignator(DataFieldDefinitionModel dataField)
        {
            // The as-cast also gives null when the selected reference model is of another type or
            // is null, so such fields match no designator in the filters below.
            return (dataField.Category.SelectedRefModel as DataFieldCatModel)?.SamosDesignator;
        }

        /// <summary>
        /// Causes certain SAMOS compound data field definitions to be (re-)defined according to the data field definitions.
        /// </summary>
        private void rebuildSAMOSDerivedDefinitions()
        {
            // This list is the shared working set of existing SAMOS interfaces; it is passed by
            // reference to every helper below, so each helper sees what earlier ones left in it.
            List<SamosDerivedInterfaceModel> existingSamosInterfaces =
                WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<SamosDerivedInterfaceModel>()
                .ToList();
            resetReloadedSamosInterfaces(ref existingSamosInterfaces);
            // Helpers only collect changes in these three lists; nothing is written to the
            // repository until the end of the method.
            List<ConfigModel> toAdd = new List<ConfigModel>();
            List<ConfigModel> toDelete = new List<ConfigModel>();
            List<ConfigModel> toUpdate = new List<ConfigModel>();

            // TW, TI, WS and WD are left out of the scalar pass because the vector-average passes
            // below select them by designator; TM and DT are left out too and are used by no pass
            // in this method.
            string[] scalarExcludes = new string[] { "TM", "DT", "WS", "WD", "TW", "TI" };
            List<DataFieldCatModel> scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => !string.IsNullOrEmpty(dfc.Value.SamosDesignator)
                    && !scalarExcludes.Contains(dfc.Value.SamosDesignator))
                .Select(dfc => dfc.Value).ToList();

            // Source fields: the category designator is a scalar one, but the field is not a
            // derived field carrying such a designator. A plain DataFieldDefinitionModel casts to
            // null, and null is never in the list because empty designators were filtered out, so
            // plain fields always pass the second test.
            List<DataFieldDefinitionModel> scalarDataFields = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM =>
                    scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                    && !scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains((curCM as DerivedDataFieldDefModel)?.SamosDesignator)
                )
                .Select(curCM => curCM)
                .ToList();

            // Derived fields whose own SamosDesignator is scalar, that is, the SAMOS outputs
            // already present; these go to the update helper rather than the create helper.
            List<DataFieldDefinitionModel> samosDataFields = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains((curCM as DerivedDataFieldDefModel)?.SamosDesignator))
                .Select(curCM => curCM)
                .ToList();

            // Create runs first, then update, then orphan deletion, all on the same existing list
            // and each adding to its own change list.
            createNewSamosObjects(ref existingSamosInterfaces, scalarDataFields, ref toAdd);
            updateSamosObjects(ref existingSamosInterfaces, samosDataFields, ref toUpdate);

            deleteOrphanedSamosObjects(ref existingSamosInterfaces, ref toDelete, false);

            // vector averages
            // data fields that are by default displayed in Samos - COMPOUND
            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "TW")
                .Select(dfc => dfc.Value).ToList();

            // data fields that do not have Samos in their designator - VAVE
            scalarDataFields = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                    && !scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains((curCM as DerivedDataFieldDefModel)?.SamosDesignator))
                .Select(curCM => curCM)
                .ToList();

            // data fields that have Samos in their designator - COMPOUND
            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "TI")
                .Select(dfc => dfc.Value).ToList();

            // Unlike the TW selection above, TI fields are not filtered for derived ones, so a
            // derived TI field can pair with a TW source.
            samosDataFields = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .ToList();
            
            // at a given message time, there are multiple speeds and directions, identify the speed/direction pairs we want to determine the FS speed and direction vector averages
            var newVectorAverageSpeedCandidates = scalarDataFields.Join(samosDataFields, arg => arg.MessageDefId, arg => arg.MessageDefId, (speed, direction) => new {
                MessageDefId = speed.MessageDefId,
                speed = speed,
                direction = direction
            });

            // Re-selects every TW-category field, derived or not, for the update join below.
            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "TW")
                .Select(dfc => dfc.Value).ToList();
            var sds = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .ToList();
            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "TI")
                .Select(dfc => dfc.Value).ToList();
            var sdd = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .ToList();
            // Both sides include derived fields here, so this join covers existing vector averages
            // as well as sources; it is an inner join, so a message definition lacking either side
            // gives no pair.
            var updatedSpeedCandidateVectorAverages = sds.Join(sdd, arg => arg.MessageDefId, arg => arg.MessageDefId, (speed, direction) => new {
                MessageDefId = speed.MessageDefId,
                speed = speed,
                direction = direction
            }).ToList();

            // Every TW source is paired with every TI field of the same MessageDefId: two TW
            // sources and one TI field on one message definition give two create calls.
            foreach (var x in newVectorAverageSpeedCandidates) {
                createNewSamosVectorAverage(ref existingSamosInterfaces, x.speed, x.direction, ref toAdd);
            }

            foreach (var x in updatedSpeedCandidateVectorAverages) {
                updateSamosVectorAverage(ref existingSamosInterfaces, x.speed, x.direction, ref toUpdate);
            }

            // Second vector pass: wind speeds (WS) paired with wind directions (WD) by message
            // definition.
            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "WS")
                .Select(dfc => dfc.Value).ToList();

            var speeds = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .ToList();

            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "WD")
                .Select(dfc => dfc.Value).ToList();

            samosDataFields = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .ToList();

            // Inner join on MessageDefId, so 2 speeds and 2 directions on one message definition
            // give 4 pairs, and a message definition with speeds but no direction gives none.
            var joined = speeds.Join(samosDataFields, arg => arg.MessageDefId, arg => arg.MessageDefId, (speed, direction) => new
            {
                MessageDefId = speed.MessageDefId,
                speed = speed,
                direction = direction
            }).ToList();

            // Grouping by message definition lets the loop below tell a lone pair from several
            // competing pairs.
            var updatedCandidateVectorAverages = joined.GroupBy(relw => relw.MessageDefId);

            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "WS")
                .Select(dfc => dfc.Value).ToList();

            // This selection feeds the reindex pairing, which keeps only the first speed per
            // message definition by DisplayOrder.
            var speedsForReindex = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .OrderBy(s => s.DisplayOrder)
                .ToList();

            // For speeds with DisplayOrder 3 and 1 on the same message definition, the one with 1
            // is kept.
            var speedByMessageDefForReindex = speedsForReindex.GroupBy(x => x.MessageDefId, arg => arg, (key, g) => g.OrderBy(e => e.DisplayOrder).First());

            scalarDataFieldCategories = Reference.DataFieldCategories
                .Where(dfc => dfc.Value.SamosDesignator == "WD")
                .Select(dfc => dfc.Value).ToList();

            var directionsForReindex = WorkingDeviceConfiguration.ConfigModels
                .Values.OfType<DataFieldDefinitionModel>()
                .Where(curCM => scalarDataFieldCategories.Select(cat => cat.SamosDesignator).Contains(samosCategoryDesignator(curCM))
                )
                .Select(curCM => curCM)
                .OrderBy(s => s.DisplayOrder)
                .ToList();

            // Same reduction for directions, so each message definition keeps at most one
            // direction here.
            var directionByMessageDefForReindex = directionsForReindex.GroupBy(x => x.MessageDefId, arg => arg, (key, g) => g.OrderBy(e => e.DisplayOrder).First());

            // With one speed and one direction per message definition on each side, this join
            // yields at most one pair per message definition.
            var joinedForReindex = speedByMessageDefForReindex
                .Join(directionByMessageDefForReindex, arg => arg.MessageDefId, arg => arg.MessageDefId, (speed, direction) => new
                {
                    MessageDefId = speed.MessageDefId,
                    speed = speed,
                    direction = direction
                }).ToList();

            var updatedCandidateVectorAveragesForReindex = joinedForReindex.GroupBy(relw => relw.MessageDefId);

            // Each group holds all speed-direction pairs of one message definition from the full
            // join.
            foreach (var p in updatedCandidateVectorAverages)
            {
                // data types may appear in multiple files, each with a standard (deterministic) file position, distinguish candidates by name
                if (p.Count() > 1)
                {
                    foreach (var e in p)
                    {
                        // With several pairs, only those whose display names pass nameMatch are
                        // created; 2 speeds and 2 directions give 4 pairs, and only the matching
                        // ones go on.
                        if (nameMatch(e.speed.DisplayName, e.direction.DisplayName))
                        {
                            createNewSamosVectorAverage(ref existingSamosInterfaces, e.speed, e.direction, ref toAdd);
                        }
                    }
                }
                else if (p.Count() == 1)
                {
                    // A single pair is created without any name check.
                    createNewSamosVectorAverage(ref existingSamosInterfaces, p.First().speed, p.First().direction, ref toAdd);
                }
            }
            // These groups come from the lowest-DisplayOrder speed and direction, so updates
            // target that pair for each message definition.
            foreach (var r in updatedCandidateVectorAveragesForReindex)
            {
                // data types may appear in multiple files, each with a standard (deterministic) file position, distinguish candidates by name
                if (r.Count() > 1)
                {
                    foreach (var p in r)
                    {
                        if (nameMatch(p.speed.DisplayName, p.direction.DisplayName))
                        {
                            updateSamosVectorAverage(ref existingSamosInterfaces, p.speed, p.direction, ref toUpdate);
                        }
                    }
                }
                else if (r.Count() == 1)
                {
                    updateSamosVectorAverage(ref existingSamosInterfaces, r.First().speed, r.First().direction, ref toUpdate);
                }
            }

            // Runs after all create and update calls, so it receives the existing list as every
            // vector-average helper left it.
            deleteOrphanedSamosVectorAverage(ref existingSamosInterfaces, ref toDelete);

            // All three lists go in by reference before anything is persisted, so reindexing can
            // change what gets added, edited or deleted.
            reindexSamosConfigs(ref toUpdate, ref toAdd, ref toDelete);

            // persist changes
            foreach (ConfigModel cM in toDelete)
            {
                // Deletions are applied first, to both the working configuration and the master
                // repository through the shared context.
                DeleteWorkingConfigModel(cM);
                _masterConfigModelRepository.DeleteConfigModel(cM, _cfeContext);
            }

            foreach (ConfigModel cM in toUpdate)
            {
                // A model queued both for update and for deletion has already been deleted above,
                // so it is not edited.
                if (!toDelete.Contains(cM))
                {
                    _masterConfigModelRepository.EditConfigModel(cM, _cfeContext);
                }
            }
            foreach (ConfigModel cM in toAdd)
            {
                // The same rule keeps a model queued both for adding and for deletion out of the
                // repository.
                if (!toDelete.Contains(cM))
                {
                    // The model's state, not the list it sits in, decides the call: an added model
                    // is inserted and a modified one is edited.
                    switch (cM.State)
                    {
                        case CallarelModelState.Added:
                            _masterConfigModelRepository.AddConfigModel(cM, _cfeContext);
                            break;
                        case CallarelModelState.MODIFIED:
                            _masterConfigModelRepository.EditConfigModel(cM, _cfeContext);
                            break;
                        default:
                            // lots of models may have reverted back to a state of no modification
                            break;
                    }
                }
            }
            
        }
        #endregion
    }
}
