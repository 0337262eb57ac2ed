using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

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
    public interface IReferenceDataSources
    {
        /// <summary>
        /// Read-only views derived from CategoryMessageDefinitionStatus. They are null before the
        /// first refresh.
        /// </summary>
        Dictionary<int, MessageDefinitionModel> CategoryReferenceMessage { get; }
        Dictionary<int, DataFieldDefinitionModel> CategoryReferenceDataField { get; }
        /// <summary>
        /// Replacing this from outside bypasses the faulted set, so CategoryReferenceMessage then
        /// follows whatever IsDeliveringGoodData values it holds.
        /// </summary>
        Dictionary<int, List<MessageDefinitionStatus>> CategoryMessageDefinitionStatus { get; set; }
        /// <summary>
        /// Used for quick lookups to determine if a Message is faulted or not.
        /// </summary>
        HashSet<Guid> FaultedMessageDefinitions
        { 
            get; 
        }
        /// <summary>
        /// Each of these returns the category source changes caused by the call, or an empty list
        /// when nothing was done.
        /// </summary>
        List<CatRefDataSourceChange> SetFaulted(Guid messageDefID);
        List<CatRefDataSourceChange> RestoreFaulted(Guid messageDefID);
        List<CatRefDataSourceChange> UpdateAfterPublish();
        /// <summary>
        /// Reloads the faults from the repository and refreshes the collections without reporting
        /// any changes.
        /// </summary>
        void UpdateFaulted();
    }
}
