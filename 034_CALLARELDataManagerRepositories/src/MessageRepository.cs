/*
 * Reads stored messages for a time window through database functions, opening a new
 * callarelEntities context per call, and deletes collected data older than a cutoff. Each query
 * converts start and end to UTC and copies the results into an array before its context is
 * disposed. Cleanup runs on a pool thread and reports failure as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Common.Interfaces;

namespace CALLAREL.DataManagerRepositories
{
    public class MessageRepository : IMessageRepository, ICleanupData
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #region IMessageRepository Members
        public IEnumerable<message> GetMessages(Guid messageDefId, DateTime start, DateTime end)
        {
            using (var dbContext = new callarelEntities())
            {
                // The definition id is passed in "D" format (hyphenated, no braces).
                // ToUniversalTime treats an Unspecified Kind as local time.
                var veh = dbContext.get_messages(messageDefId: messageDefId.ToString("D"), start_timestamp: start.ToUniversalTime(), end_timestamp: end.ToUniversalTime());
                // ToArray reads the results while the context is still open, so callers get data
                // that does not depend on the disposed context.
                return veh.ToArray();
            }
        }
        public IEnumerable<message> GetAllMessages(DateTime start, DateTime end)
        {
            using (var dbContext = new callarelEntities())
            {

                var veh = dbContext.get_all_messages(start_timestamp: start.ToUniversalTime(), end_timestamp: end.ToUniversalTime());
                return veh.ToArray();
            }
        }
        public IEnumerable<message> GetReferenceMessagesForCat(int dataFieldCatID, DateTime start, DateTime end)
        {
            using (var dbContext = new callarelEntities())
            {
                var veh = dbContext.get_reference_messages_for_cat(data_field_cat_id: dataFieldCatID, start_timestamp: start.ToUniversalTime(), end_timestamp: end.ToUniversalTime());
                return veh.ToArray();
            }
        }
        #endregion

        #region ICleanupData Members

        public async Task<bool> CleanupDataPriorTo(DateTime cutoffDate)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var context = new callarelEntities())
                    {
                        // The cutoff is passed as given, without the UTC conversion the queries
                        // apply.
                        context.clear_collected_data_prior_to(cutoffDate, "callarel");
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any exception is logged and becomes false, so awaiting callers never see it
                    // thrown.
                    _logger.Error(e, "Error in call to CleanupDataPriorTo");
                    return false;
                }
            });

        }
        #endregion
    }
}
