using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using System.Diagnostics;
using CALLAREL.DataManagerRepositories;
using CALLAREL.Parsing;
using CALLAREL.Extensions;

namespace CALLAREL.DataManagerModel
{
    /// <summary>
    /// ReferenceDataSources functionality is intended to <para />
    /// <remarks> 1. Maintain a runtime list of all Message Definitions configured as a reference data source for any data field category.<para />
    /// 2. Prioritize messages configured as a reference data source for a data field category. The order is derived from the <see cref="DataFieldDefinitionModel.Priority"/> property.<para />
    /// 3. Manage a list MessageDefinitions that are faulted based on QAQC checks.<para /></remarks>
    /// and answer questions like: <para />
    /// "What is/are the qualitatively (QAQC and faulted status) data sources for this data field category <para />
    /// (e.g. configured reference data source by priority for the ReferenceElevationAtPoolElevation data field category)?"<para />
    /// 
    /// </summary>
    public class ReferenceDataSources : IReferenceDataSources
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _clientName;
        private readonly IDeviceConfigurationRepository _configRep;
        private readonly ISourceRepository _sourceRep;        

        public enum RefDataSourceSettingReason
        {
            ConfigurationPublish,
            MessageFailover,
            FailedMessageRestoration

        }

        public ReferenceDataSources(IDeviceConfigurationRepository configRep, ISourceRepository sourceRep, string clientName)
        {
            _configRep = configRep;
            _sourceRep = sourceRep;
            _clientName = clientName;
            // The faulted set is loaded before refreshCollections because each status's
            // IsDeliveringGoodData is taken from it during the refresh.
            FaultedMessageDefinitions = _sourceRep.GetFaultedMessageDefs().Select(fm => fm.faulted_message_definition_id).ToHashSet();

            _logger.Debug(_clientName + " ReferenceDataSources:  Instantiating ReferenceDataSources for the " + _clientName + " client.");

            refreshCollections();
        }
        /// <summary>
        /// The currently active reference data source <see cref="MessageDefinitionModel.ID"/> by <see cref="DataFieldDefinitionModel.Category.Category"/>.
        /// Only good data, non-faulted sources with high priority are considered as the active reference data source. Could be an empty dictionary.<para />
        /// Example:  CategoryReferenceMessage[(int)DataFieldCategories.ReferenceElevationAtPoolElevation] returns the high priority message configured for this category...(e.g. Met-one 010)
        /// </summary>
        public Dictionary<int, MessageDefinitionModel> CategoryReferenceMessage
        {
            get
            {
                // Recomputed on every read, so each access builds a new dictionary; callers that
                // read it repeatedly should take one copy. Null until the first successful
                // refresh.
                return this.CategoryMessageDefinitionStatus?.ToDictionary(k => k.Key, v => getCurrentReferenceDataSource(v.Value));
            }
        }
        /// <summary>
        /// The currently active reference data source <see cref="DataFieldDefinitionModel.ID"/> by <see cref="DataFieldDefinitionModel.Category.Category"/>.
        /// Only good data, non-faulted <see cref="MessageDefinitionModel"/>s with high priority are considered as the active reference data source. Could be an empty dictionary.<para />
        /// Example:  CategoryReferenceDataField[(int)DataFieldCategories.ReferenceElevationAtPoolElevation] returns the high priority data field definition configured for this category...(e.g. Met-one 010 Reservoir Level)
        /// </summary>
        public Dictionary<int, DataFieldDefinitionModel> CategoryReferenceDataField
        {
            get
            {
                // Picks the first data field of the active message whose category matches the key;
                // the value is null when no message is delivering good data or none of its fields
                // carries that category.
                return this.CategoryReferenceMessage?.ToDictionary(k => k.Key, v => v.Value?.DataFieldDefinitions.FirstOrDefault(d => d?.Category.SelectedRefModel.ID == v.Key));
            }
        }
        /// <summary>
        /// A list of <see cref="MessageDefinitionModel"/>s configured as a reference data source for a particular data field category. <para />
        /// Accounts for good data and faulted <see cref="MessageDefinitionModel"/>s. Could be an empty dictionary.<para />
        /// </summary>
        public Dictionary<int, List<MessageDefinitionStatus>> CategoryMessageDefinitionStatus { get; set; }
        /// <summary>
        /// Used for quick lookups to determine if a Message is faulted or not.
        /// </summary>
        public HashSet<Guid> FaultedMessageDefinitions { get; private set; }

        /// <summary>
        /// Used at the beginning of processing a raw IO log file to reset runtime data sources.
        /// </summary>
        public void UpdateFaulted()
        {            
            // Replaces the whole faulted set from the repository, so faults set only in memory
            // through SetFaulted are dropped unless the repository also holds them. No change list
            // is produced here.
            FaultedMessageDefinitions = _sourceRep.GetFaultedMessageDefs().Select(fm => fm.faulted_message_definition_id).ToHashSet();

            _logger.Debug(_clientName + " ReferenceDataSources:  Instantiating ReferenceDataSources for the " + _clientName + " client.");

            refreshCollections();
        }
        /// <summary>
        /// Faults a <see cref="MessageDefinitionModel"/> and refresh the reference data source collections. 
        /// </summary>
        /// <param name="messageDefID"></param>
        /// <returns>Returns a list of the reference data sources (e.g. category, originating data field) that changed.</returns>
        public List<CatRefDataSourceChange> SetFaulted(Guid messageDefID)
        {
            List<CatRefDataSourceChange> changes = new List<CatRefDataSourceChange>();

            // A repeated fault is a no-op and reports no changes, so callers can call this on
            // every failed check.
            if (FaultedMessageDefinitions.Contains(messageDefID))
                return changes;

            // The snapshot must be taken before the faulted set changes and the refresh runs,
            // since the comparison afterwards relies on the old active sources.
            Dictionary<int, DataFieldDefinitionModel> previousReferenceDataFieldDefs = CategoryReferenceDataField.ToDictionary(k => k.Key, v => v.Value);

            FaultedMessageDefinitions.Add(messageDefID);
            _logger.Warn(string.Format("{0} ReferenceDataSources:  Message Definition {1} has entered the faulted state based on QAQC checks", _clientName, messageDefID));

            // A full refresh is needed because IsDeliveringGoodData is copied into each status at
            // refresh time and is not read from the faulted set later.
            refreshCollections();

            changes = handleCatRefDataSourceChanges(previousReferenceDataFieldDefs,
                                                    ReferenceDataSources.RefDataSourceSettingReason.MessageFailover);

            return changes;
        }
        /// <summary>
        /// Restores a faulted <see cref="MessageDefinitionModel"/> and refresh the reference data source collections.
        /// </summary>
        /// <param name="messageDefID"></param>
        /// <returns>Returns a list of the reference data sources (e.g. category, originating data field) that changed.</returns>
        public List<CatRefDataSourceChange> RestoreFaulted(Guid messageDefID)
        {
            List<CatRefDataSourceChange> changes = new List<CatRefDataSourceChange>();
            // Restoring a message that is not faulted is a no-op and reports no changes.
            if (!FaultedMessageDefinitions.Contains(messageDefID))
                return changes;                

            Dictionary<int, DataFieldDefinitionModel> previousReferenceDataFieldDefs = CategoryReferenceDataField.ToDictionary(k => k.Key, v => v.Value);

            FaultedMessageDefinitions.Remove(messageDefID);
            _logger.Warn(string.Format("{0} ReferenceDataSources:  Message Definition {1} has been restored from the faulted state to normal operation based on QAQC checks.", _clientName, messageDefID));

            refreshCollections();

            changes = handleCatRefDataSourceChanges(previousReferenceDataFieldDefs,
                                                    ReferenceDataSources.RefDataSourceSettingReason.FailedMessageRestoration);
            return changes;
        }
        /// <summary>
        /// Reloads all configuration for ReferenceDataSources.
        /// </summary>
        private void refreshCollections()
        {

            try
            {                
                _logger.Info(_clientName + " ReferenceDataSources:  Refreshing reference data source collections.");
                // Built in a temporary dictionary and assigned only at the end, so a failure
                // partway leaves the previous collections in place.
                Dictionary<int, List<MessageDefinitionStatus>> tmpCollection = new Dictionary<int, List<MessageDefinitionStatus>>();

                // Only categories with a DataHubSourceID are tracked; the same rule is checked
                // again before a change is logged.
                foreach (int catID in _configRep.Reference.DataFieldCategories.Values.Where(c => c.DataHubSourceID.HasValue).Select(t=>t.ID).ToArray())                
                {
                    // The list is expected to be in priority order already; Priority below is just
                    // its position, counted from 1.
                    List<DataFieldDefinitionModel> dataFieldDefs = _configRep.GetOrderedCatRefDataSources(catID);                    

                    //an edge case to handle existing inconsistency in configurtion
                    if ((dataFieldDefs.Count == 0 && !(catID == 33)))
                        continue;
                    List<MessageDefinitionStatus> prioritizedDataSources = new List<MessageDefinitionStatus>();                    
                    int priority = 0;
                    foreach (DataFieldDefinitionModel df in dataFieldDefs)
                    {
                        // Throws if a data field has no OwnedByRelationship, which aborts the
                        // whole refresh.
                        MessageDefinitionModel parentMessage = (MessageDefinitionModel)df.Relationships.Where(r => r.Type == RelationshipType.OwnedBy).First().RelatedConfigModel;

                        // Several data fields of one message collapse to a single entry holding
                        // the rank of its first field. For example fields A(msg X), B(msg X),
                        // C(msg Y) give X=1, Y=2.
                        if (!prioritizedDataSources.Any(s => s.MessageDefinition.ID == parentMessage.ID))  //there is a chance that multiple DFDs can be owned by a single MessageDefinition
                        {
                            prioritizedDataSources.Add(
                                new MessageDefinitionStatus() 
                                { 
                                    Priority = ++priority, MessageDefinition = parentMessage, IsDeliveringGoodData = !FaultedMessageDefinitions.Contains(parentMessage.ID)
                                });
                        }

                    }
                    MessageDefinitionModel currentReferenceDataSource = getCurrentReferenceDataSource(prioritizedDataSources);
                    _logger.Info(string.Format("{0} ReferenceDataSources:  Message Definition {1}({2}) is the current reference data source for data field category {3}({4})", 
                                                _clientName, 
                                                currentReferenceDataSource?.Name, 
                                                currentReferenceDataSource?.ID,
                                                _configRep.Reference.DataFieldCategories[catID].Name,
                                                catID));

                    tmpCollection.Add(catID, prioritizedDataSources);
                }
                _logger.Debug(string.Format("{0} ReferenceDataSources:  After refresh there are {1} CategoryMessageDefinitionStatus items", _clientName, tmpCollection.Count));
                CategoryMessageDefinitionStatus = tmpCollection;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error was encountered refreshing the ReferenceDataSource collections.");
                // Rethrowing with throw ex resets the stack trace; the logged exception above
                // keeps the original trace.
                throw ex;
            }
        }
        /// <summary>
        /// Used after publishing new configuration.
        /// </summary>
        /// <returns></returns>
        public List<CatRefDataSourceChange> UpdateAfterPublish()
        {
            _logger.Debug(_clientName + " ReferenceDataSources:  updating data sources after a configuration publish.");
            // Every fault is cleared before the snapshot, but the snapshot still comes from the
            // old statuses, so a publish also reports categories whose source changes only because
            // a fault was cleared.
            FaultedMessageDefinitions.Clear();             //reset all faults.             
            Dictionary<int, DataFieldDefinitionModel> previousReferenceDataFieldDefs = CategoryReferenceDataField.ToDictionary(k => k.Key, v => v.Value);

            refreshCollections();
            return handleCatRefDataSourceChanges(previousReferenceDataFieldDefs, ReferenceDataSources.RefDataSourceSettingReason.ConfigurationPublish);
        }
        /// <summary>
        /// Finds the first good source, non-faulted <see cref="MessageDefinitionModel"/> by priority.
        /// </summary>
        /// <param name="prioritizedDataSources"></param>
        /// <returns>The source or null</returns>
        private MessageDefinitionModel getCurrentReferenceDataSource(List<MessageDefinitionStatus> prioritizedDataSources)
        {
            // Lower Priority wins. Returns null when every source is faulted or the list is empty.
            return prioritizedDataSources.Where(ds => ds.IsDeliveringGoodData).OrderBy(ds => ds.Priority).FirstOrDefault()?.MessageDefinition;
           
        }
        /// <summary>
        /// Detects changes to the current data source for configured data field categories. This is a property change <para />
        /// so a caller may want to notify other application components based on a change.
        /// </summary>
        /// <param name="previousReferenceDataFieldDefs"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        private List<CatRefDataSourceChange> handleCatRefDataSourceChanges(Dictionary<int, DataFieldDefinitionModel> previousReferenceDataFieldDefs, RefDataSourceSettingReason reason)
        {
            _logger.Info(_clientName + " ReferenceDataSources:  Handling category reference data source changes.");
            List<CatRefDataSourceChange> changes = new List<CatRefDataSourceChange>();
            foreach (KeyValuePair<int, DataFieldDefinitionModel> surviving in previousReferenceDataFieldDefs)
            {                                
                // A category that is no longer tracked is reported with a null new source.
                if (!CategoryReferenceDataField.ContainsKey(surviving.Key))                    
                    catRefDataSourceChanged(surviving.Key, surviving.Value, null, reason, ref changes);
                else
                {
                    Guid? newReference = this.CategoryReferenceDataField[surviving.Key]?.ID;
                    Guid? oldReference = surviving.Value?.ID;
                    // Both sides can be null; a change from null to null is not reported.
                    if(newReference != oldReference)
                        catRefDataSourceChanged(surviving.Key, surviving.Value, this.CategoryReferenceDataField[surviving.Key], reason, ref changes);                    
                }
                
            }
            // Categories that are newly tracked are reported with a null old source.
            foreach (KeyValuePair<int, DataFieldDefinitionModel> newReferences in this.CategoryReferenceDataField.Where(n => !previousReferenceDataFieldDefs.ContainsKey(n.Key)))
            {
                            
                catRefDataSourceChanged(newReferences.Key, null, newReferences.Value, reason, ref changes);
            }
            return changes;
        }

        /// <summary>
        /// Logs <see cref="MessageDefinitionModel"/> source changes for a data field category.
        /// </summary>
        /// <param name="dataFieldCatID"></param>
        /// <param name="oldRefDataFieldSource"></param>
        /// <param name="newRefDataFieldSource"></param>
        /// <param name="reason"></param>
        /// <param name="changes"></param>
        private void catRefDataSourceChanged(int dataFieldCatID, DataFieldDefinitionModel oldRefDataFieldSource, DataFieldDefinitionModel newRefDataFieldSource, RefDataSourceSettingReason reason, ref List<CatRefDataSourceChange> changes)
        {
            DataFieldCatModel dataFieldCat = _configRep.Reference.DataFieldCategories[dataFieldCatID];
            // Untracked categories are skipped, so the list that is returned may be shorter than
            // the set of differences found.
            if (!dataFieldCat.DataHubSourceID.HasValue)
                return;

            RefModel changeReason;
            var sreason = reason.ToString().ExpandString();
            // The enum name is expanded and matched by Name against the configured reasons. First
            // throws if no reason of that name is configured, so each enum member needs a matching
            // entry.
            changeReason = _configRep.Reference.RefDataSourceChangedReasons.Values.First(r => r.Name == sreason);

            _sourceRep.LogCatRefDataSourceChange(dataFieldCatID, newRefDataFieldSource?.ID, changeReason, string.Format("Reference data source for category {0} changed due to a {1}.", dataFieldCat.Name, sreason.ToLower()));

            changes.Add(new CatRefDataSourceChange()
            {
                ChangedCatRefSource = SourceIdFactory.Category(dataFieldCat),
                IsFaulted = reason.Equals(ReferenceDataSources.RefDataSourceSettingReason.MessageFailover),
                OldOriginatingDataFieldSource = oldRefDataFieldSource == null ? null : SourceIdFactory.DataField(oldRefDataFieldSource),
                NewOriginatingDataFieldSource = newRefDataFieldSource == null ? null : SourceIdFactory.DataField(newRefDataFieldSource)
            });

        }
    }
}
