using System;
using System.Collections.Generic;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.DataManagerRepositories
{
    /// <summary>
    /// Every method takes a closed time range; implementations convert the bounds to UTC before
    /// querying.
    /// </summary>
    public interface IMessageRepository
    {
        /// <summary>
        /// Returns messages that have a timestamp between start and end.
        /// </summary>
        IEnumerable<message> GetMessages(Guid messageDefId, DateTime start, DateTime end);
        /// <summary>
        /// Returns messages that have a timestamp between start and end.
        /// </summary>
        IEnumerable<message> GetAllMessages(DateTime start, DateTime end);
        /// <summary>
        /// Returns all instances of data that use the reference data fields that have the given datafield category,
        /// in between the given timestamps.
        /// </summary>        
        IEnumerable<message> GetReferenceMessagesForCat(int dataFieldCatID, DateTime start, DateTime end);
    }
}
