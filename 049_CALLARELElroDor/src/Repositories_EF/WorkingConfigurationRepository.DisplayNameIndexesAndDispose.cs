/*
 * Helpers of the working configuration repository. They find derived data fields in SAMOS
 * interfaces whose calculation inputs are missing or excluded, and work out the next SAMOS
 * designator number for a category. They also drop and recreate the (display_name, ship_id) unique
 * indexes around a working configuration save, renumber display orders to a 1..n sequence, and
 * release the context and the master repository. The index helpers share
 * _displayNameUniqueIndexes, which populateDisplayNameUniqueIndexes must fill first. Drop is meant
 * to run before the save and add after it, and add reports failures through a ref string rather
 * than throwing.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigZip;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;


namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        /// <summary>
        /// Only the first message definition of each interface is examined, and only if it has a
        /// calculation parameter whose base data field is null or excluded from SAMOS. Every
        /// returned field must carry an OwnedBy relationship, because First throws when none
        /// exists.
        /// </summary>
        private List<DataFieldDefinitionModel> getOrphanedDerivedDatafieldsUsedInSamos(IList<SamosDerivedInterfaceModel> samosInterfaces, bool includeBaseDF = false, bool isVector = false)
        {   
            // get all derived data fields that are linked to a derived message definition of a samos interface having at least one calculation parameter whose base data field is missing or excluded from SAMOS.
            var samosDefs = samosInterfaces.Where(si => si.MessageDefinitions.Any()).Select(si => si.MessageDefinitions.FirstOrDefault() as DerivedMessageDefModel).Where(d => d.CalculationParameters.Any(p => p.ParameterBaseDataFieldDef == null || p.ParameterBaseDataFieldDef.IsExcludedFromSAMOS));
            List<DataFieldDefinitionModel> foundDF;
            // Vector results are de-duplicated by ID, keeping the first occurrence. Non-vector
            // results keep duplicates.
            if (isVector)
            {
                foundDF = samosDefs.Where(m => m.CalculationFunctionCategoryId == (int)CalculationFunctionCategories.Vector).SelectMany(md => md.DataFieldDefinitions).Select(x => x).GroupBy(g => g.ID).Select(f => f.First()).ToList();
            }
            else
            {
                foundDF = samosDefs.Where(m => m.CalculationFunctionCategoryId != (int)CalculationFunctionCategories.Vector).SelectMany(md => md.DataFieldDefinitions).Select(x => x).ToList();
            }
            // With includeBaseDF false, a field is kept only if it is a DerivedDataFieldDefModel
            // and its owning message definition is itself owned by a SamosDerivedInterfaceModel.
            if (includeBaseDF)
                return foundDF;
            else
                return foundDF.Where(df => df is DerivedDataFieldDefModel && ((ConfigModel)(df.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as MessageDefinitionModel)).Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel is SamosDerivedInterfaceModel).ToList();
        }
        
        /// <summary>
        /// Returns one more than the highest trailing number found in the SamosDesignator of any
        /// SAMOS derived data field in the same category. For example, "SD7" and "SD12" give 13.
        /// With no numbered designator the result is -1 + 1 = 0.
        /// </summary>
        private int getNextSamosDesignator(UserEditableReferenceModel category)
        {
            // The selected reference must be a DataFieldCatModel; otherwise the as-cast yields
            // null and reading ID throws.
            var catID = (category.SelectedRefModel as DataFieldCatModel).ID;
            var samosDesIndex = -1;
            var tempIdx = 0;
            // All SAMOS derived interfaces in the working configuration are scanned, so numbering
            // is shared across interfaces within a category.
            var allSamosInterfaces = WorkingDeviceConfiguration.ConfigModels.Values.Where(cm => cm is SamosDerivedInterfaceModel).Cast<SamosDerivedInterfaceModel>().ToList();
            foreach (var curDF in getSamosDerivedDatafields(allSamosInterfaces).Cast<DerivedDataFieldDefModel>().Where(curDF => curDF.Category.SelectedRefModel.ID == catID))
            {
                if (!string.IsNullOrWhiteSpace(curDF.SamosDesignator))
                {
                    // The pattern takes only digits at the very end. "AB12C" has none, and an
                    // unmatched Match gives an empty Value, which the next check skips.
                    var curIdxStr = Regex.Match(curDF.SamosDesignator, @"\d+$").Value?.Trim();

                    if (!string.IsNullOrWhiteSpace(curIdxStr))
                    {
                        // A suffix too large for Int32, such as twelve digits, fails TryParse and
                        // is ignored instead of throwing.
                        if (Int32.TryParse(curIdxStr, out tempIdx))
                        {
                            if (tempIdx > samosDesIndex)
                                samosDesIndex = tempIdx;
                        }
                    }
                }
            }

            return samosDesIndex + 1;
        }
        
        #region Display Name Unique Index Crap
        /// <summary>
        /// Each entry pairs the (display_name, ship_id) unique index of one table with the
        /// statements that create, drop and detect it. The check counts constraints in the 'callarel'
        /// schema only.
        /// </summary>
        private void populateDisplayNameUniqueIndexes()
        {
            // Entries are appended, so calling this method twice would put each index in the list
            // twice. Note that the device_image index is named uc2, not uc1.
            _displayNameUniqueIndexes.Add(new DisplayNameUniqueIndex()
            {
                IndexName = "sensor_interface_uc1",
                TableName = "sensor_interface",
                FriendlyName = "Sensor Interfaces",
                CreateStatement = "ALTER TABLE `sensor_interface` ADD UNIQUE INDEX `sensor_interface_uc1` (`display_name`, `ship_id`);",
                DropStatement = "ALTER TABLE `sensor_interface` DROP INDEX `sensor_interface_uc1`;",
                CheckStatement = "SELECT COUNT(*) from information_schema.table_constraints WHERE constraint_schema = 'callarel' AND table_name = 'sensor_interface' AND constraint_name = 'sensor_interface_uc1';"
            });

            _displayNameUniqueIndexes.Add(new DisplayNameUniqueIndex()
            {
                IndexName = "message_definition_uc1",
                TableName = "message_definition",
                FriendlyName = "Message Definitions",
                CreateStatement = "ALTER TABLE `message_definition` ADD UNIQUE INDEX `message_definition_uc1` (`display_name`, `ship_id`);",
                DropStatement = "ALTER TABLE `message_definition` DROP INDEX `message_definition_uc1`;",
                CheckStatement = "SELECT COUNT(*) from information_schema.table_constraints WHERE constraint_schema = 'callarel' AND table_name = 'message_definition' AND constraint_name = 'message_definition_uc1';"
            });

            _displayNameUniqueIndexes.Add(new DisplayNameUniqueIndex()
            {
                IndexName = "data_field_definition_uc1",
                TableName = "data_field_definition",
                FriendlyName = "Data Field Definitions",
                CreateStatement = "ALTER TABLE `data_field_definition` ADD UNIQUE INDEX `data_field_definition_uc1` (`display_name`, `ship_id`);",
                DropStatement = "ALTER TABLE `data_field_definition` DROP INDEX `data_field_definition_uc1`;",
                CheckStatement = "SELECT COUNT(*) from information_schema.table_constraints WHERE constraint_schema = 'callarel' AND table_name = 'data_field_definition' AND constraint_name = 'data_field_definition_uc1';"
            });

            _displayNameUniqueIndexes.Add(new DisplayNameUniqueIndex()
            {
                IndexName = "physical_device_uc1",
                TableName = "physical_device",
                FriendlyName = "Physical Devices",
                CreateStatement = "ALTER TABLE `physical_device` ADD UNIQUE INDEX `physical_device_uc1` (`display_name`, `ship_id`);",
                DropStatement = "ALTER TABLE `physical_device` DROP INDEX `physical_device_uc1`;",
                CheckStatement = "SELECT COUNT(*) from information_schema.table_constraints WHERE constraint_schema = 'callarel' AND table_name = 'physical_device' AND constraint_name = 'physical_device_uc1';"
            });

            _displayNameUniqueIndexes.Add(new DisplayNameUniqueIndex()
            {
                IndexName = "device_image_uc2",
                TableName = "device_image",
                FriendlyName = "Device Images",
                CreateStatement = "ALTER TABLE `device_image` ADD UNIQUE INDEX `device_image_uc2` (`display_name`, `ship_id`);",
                DropStatement = "ALTER TABLE `device_image` DROP INDEX `device_image_uc2`;",
                CheckStatement = "SELECT COUNT(*) from information_schema.table_constraints WHERE constraint_schema = 'callarel' AND table_name = 'device_image' AND constraint_name = 'device_image_uc2';"
            });
        }

        private void dropDisplayNameUniqueIndexes(callarelEntities context)
        {
            foreach (var curUniqueIndex in _displayNameUniqueIndexes)
            {
                // The check query is expected to return exactly one row holding the constraint
                // count; an empty result would make checkResults[0] throw.
                var checkResults = context.Database.SqlQuery<int>(curUniqueIndex.CheckStatement).ToList();

                // The trace is written even when the index is already absent and nothing is
                // dropped.
                _logger.Trace("Temporarily dropping unique index " + curUniqueIndex.IndexName + " on table " + curUniqueIndex.TableName + " for working configuration save.");

                // Dropping only an index that exists keeps DROP INDEX from failing when a previous
                // run left it missing.
                if (checkResults[0] > 0)
                {
                    context.Database.ExecuteSqlCommand(curUniqueIndex.DropStatement);
                }
            }
        }

        /// <summary>
        /// Creates each index only when the check reports it absent. A failure on one index is
        /// logged and folded into displayNameUniqueErrMsg, and the loop continues with the rest.
        /// </summary>
        private void addDisplayNameUniqueIndexes(callarelEntities context, ref string displayNameUniqueErrMsg)
        {
            foreach (var curUniqueIndex in _displayNameUniqueIndexes)
            {
                var checkResults = context.Database.SqlQuery<int>(curUniqueIndex.CheckStatement).ToList();

                _logger.Trace("Recreating unique index " + curUniqueIndex.IndexName + " on table " + curUniqueIndex.TableName + " after working configuration save.");

                if (checkResults[0] == 0)
                {
                    try
                    {
                        // Creation can fail when the saved rows already hold a duplicate
                        // (display_name, ship_id) pair, which is why the error text is inspected
                        // below.
                        context.Database.ExecuteSqlCommand(curUniqueIndex.CreateStatement);
                    }
                    catch (Exception eex)
                    {
                        _logger.Error(eex, "Error encountered recreating unique index " + curUniqueIndex.IndexName + " on table " + curUniqueIndex.TableName + " after working configuration save.");
                        // Takes the text between the first two single quotes. For "Duplicate entry
                        // 'Pump A-12' for key", this gives "Pump A-12", and the hyphen cut below
                        // leaves "Pump A". With no quote, IndexOf returns -1, startIdx becomes 0,
                        // endIdx becomes -1, and the whole message is used.
                        int startIdx = eex.Message.IndexOf("'") + 1;
                        int endIdx = startIdx > 0 ? eex.Message.IndexOf("'", startIdx) : -1;
                        var eMsg = endIdx >= 0 ? eex.Message.Substring(startIdx, endIdx - startIdx) : eex.Message;
                        // Everything from the last hyphen onward is removed, so a display name
                        // that itself contains a hyphen is also cut at that point.
                        int hyphenIdx = eMsg.LastIndexOf("-");
                        if (hyphenIdx >= 0)
                            eMsg = eMsg.Substring(0, hyphenIdx);
                        // Each failure is appended as "Friendly Name:  'value', " with a trailing
                        // comma and space, so several failures concatenate into one string.
                        displayNameUniqueErrMsg += $"{curUniqueIndex.FriendlyName}:  '{eMsg}', ";
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Renumbers each group to 1..n in the order its getter returns, and passes only models
        /// whose order changed to EditWorkingConfigModel. Orders 2,5,5 become 1,2,3 with all three
        /// edited, while 1,2,4 edits only the third. Groups are renumbered independently, so each
        /// starts at 1.
        /// </summary>
        private void cleanupDisplayOrders()
        {
            // The Where is deferred, so GetTopLevelPhysicalDeviceTypes runs again at each of the
            // two foreach loops below. Null or empty types are skipped.
            var physicalTypes = GetTopLevelPhysicalDeviceTypes().Where(t => !String.IsNullOrEmpty(t));

            foreach (var curType in physicalTypes)
            {
                var curPhysicalDevices = GetPhysicalDevices(curType).ToList();

                // Display orders are shorts, so a group larger than short.MaxValue would overflow
                // the counter.
                for (short i = 0; i < curPhysicalDevices.Count(); i++)
                {
                    if ((curPhysicalDevices[i].DisplayOrder != (i + 1)))
                    {
                        curPhysicalDevices[i].DisplayOrder = (short)(i + 1);
                        EditWorkingConfigModel(curPhysicalDevices[i]);
                    }
                }
            }

 
            // Sensor interfaces that are not installed form one group across all types.
            var notInstalledSensorInterfaces = GetNotInstalledSensorInterfaces().ToList();

            for (short i = 0; i < notInstalledSensorInterfaces.Count(); i++)
            {
                if ((notInstalledSensorInterfaces[i].DisplayOrder != (i + 1)))
                {
                    notInstalledSensorInterfaces[i].DisplayOrder = (short)(i + 1);
                    EditWorkingConfigModel(notInstalledSensorInterfaces[i]);
                }
            }

            foreach (var curType in physicalTypes)
            {
                // Installed sensor interfaces are numbered separately within each top-level
                // physical device type.
                var curInstalledSensorInterfaces = GetInstalledSensorInterfaces(curType).ToList();

                for (short i = 0; i < curInstalledSensorInterfaces.Count(); i++)
                {
                    if ((curInstalledSensorInterfaces[i].DisplayOrder != (i + 1)))
                    {
                        curInstalledSensorInterfaces[i].DisplayOrder = (short)(i + 1);
                        EditWorkingConfigModel(curInstalledSensorInterfaces[i]);
                    }
                }
            }


            var derivedInterfaces = GetDerivedInterfaces().ToList();

            for (short i = 0; i < derivedInterfaces.Count(); i++)
            {
                if ((derivedInterfaces[i].DisplayOrder != (i + 1)))
                {
                    derivedInterfaces[i].DisplayOrder = (short)(i + 1);
                    EditWorkingConfigModel(derivedInterfaces[i]);
                }
            }

            var samosDerivedInterfaces = GetSamosDerivedInterfaces().ToList();

            for (short i = 0; i < samosDerivedInterfaces.Count(); i++)
            {
                if ((samosDerivedInterfaces[i].DisplayOrder != (i + 1)))
                {
                    samosDerivedInterfaces[i].DisplayOrder = (short)(i + 1);
                    EditWorkingConfigModel(samosDerivedInterfaces[i]);
                }
            }

        }

        private bool isMessageDefInWorkingConfiguration(KeyValuePair<Guid, DerivedDataFieldDefModel> df)
        {
            // Looks up the derived field's MessageDefId as a key among the working configuration
            // models.
            return WorkingDeviceConfiguration.ConfigModels.ContainsKey(df.Value.MessageDefId);
        }

        private ConfigModel getMessageDefFromWorkingConfiguration(KeyValuePair<Guid, DerivedDataFieldDefModel> df)
        {
            // Indexing throws KeyNotFoundException when the id is absent, so
            // isMessageDefInWorkingConfiguration should be checked first.
            return WorkingDeviceConfiguration.ConfigModels[df.Value.MessageDefId];
        }
        
        #region IDisposable Support
        private static readonly object _locker = new object();

        /// <summary>
        /// Standard dispose pattern. The context and master repository are disposed only on the
        /// first call with disposing true, and _disposed is set even when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if (!_disposed)
            {
                if (disposing)
                {
                    _cfeContext.Dispose();
                    _masterConfigModelRepository.Dispose();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the managed resources have already been released
            // by Dispose(true).
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
