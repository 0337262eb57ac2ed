using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf.Models.Data;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.NetCdf.Repositories
{
    /// <summary>
    /// Reads device messages for export; every method opens and disposes its own context, except
    /// the overloads that take one from the caller.
    /// </summary>
    public class NetCdfMessageRepository : INetCdfMessageRepository
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public NetCdfMessageRepository()
        {
        }

        /// <summary>
        /// All three of message_definition_id, start_date and end_date must be set, or
        /// ArgumentException is thrown before any query runs.
        /// </summary>
        public int CountForExport(netcdf_export_queue export)
        {
            if (!export.message_definition_id.HasValue || !export.start_date.HasValue || !export.end_date.HasValue)
            {
                throw new ArgumentException("Export arguments must have a value");
            }
            return CountForRange(export.message_definition_id.Value, export.start_date.Value, export.end_date.Value);
        }

        /// <summary>
        /// Both ends of the range are inclusive, so a message stamped exactly at endDate is
        /// counted.
        /// </summary>
        public int CountForRange(Guid messageDefinitionId, DateTime startDate, DateTime endDate)
        {
            using (var context = new callarelEntities())
            {
                int count = context.message.Where(m => m.message_definition_id == messageDefinitionId).Where(m => m.timestamp >= startDate && m.timestamp <= endDate).Count();
                return count;
            }
        }


        /// <summary>
        /// Get the messages of a range chunk - these will be sorted by timestamp
        /// </summary>
        /// <remarks>
        /// Get messages utilizes this structure from ef6.4 performance optimization tips:
        /// https://docs.microsoft.com/en-us/ef/ef6/fundamentals/performance/perf-whitepaper#projection-performance-vs-clarity
        /// </remarks>
        /// <param name="chunk"></param>
        /// <returns></returns>
        public IEnumerable<message> GetMessagesForChunk(MessageRangeChunk chunk)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow

                var messages = GetMessagesForChunk(context, chunk);
                return messages.ToList();
            }
            
        }

        /// <summary>
        /// Returns an unexecuted query, so the caller's context must stay open until it is
        /// enumerated.
        /// </summary>
        public IEnumerable<message> GetMessagesForChunk(callarelEntities context, MessageRangeChunk chunk)
        {
            // Paging is done on ids first, ordered by timestamp, and the full rows are then joined
            // back on those ids.
            var messageIds = context.message.AsNoTracking().Where(m => m.message_definition_id == chunk.MessageDefinitionId).Where(m => m.timestamp >= chunk.StartDate && m.timestamp < chunk.EndDate)
                                .OrderBy(x => x.timestamp).Skip(chunk.Skip).Take(chunk.Take).Select(m => m.message_id);

            // The join itself has no ordering, so row order follows whatever the database returns
            // for the join.
            var messages = context.message.AsNoTracking().Join(messageIds, m => m.message_id, i => i, (m, i) => m);

            return messages;
        }

        /// <summary>
        /// Unlike the join overload, this reads full rows directly with Skip/Take, so results keep
        /// timestamp order.
        /// </summary>
        public async Task<IEnumerable<message>> GetMessagesForChunkAsync(MessageRangeChunk chunk, CancellationToken token)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow
                var messages = await context.message.AsNoTracking().Where(m => m.message_definition_id == chunk.MessageDefinitionId)
                                         .Where(m => m.timestamp >= chunk.StartDate)
                                         .Where(m => m.timestamp < chunk.EndDate)
                                         .OrderBy(m => m.timestamp).Skip(chunk.Skip).Take(chunk.Take)
                                         .ToListAsync(token).ConfigureAwait(false);
                return messages;
            }
        }

        #region messarge chunking for exporting

        /// <summary>
        /// Reads export.message_definition_id, start_date and end_date with .Value unchecked, so a
        /// null in any of them throws InvalidOperationException.
        /// </summary>
        public List<MessageRangeChunk> GetMessageChunks(netcdf_export_queue export, int chunkSize)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow
                var totalCount = context.message.AsNoTracking().Where(m => m.message_definition_id == export.message_definition_id.Value)
                                       .Where(m => m.timestamp >= export.start_date.Value)
                                       .Where(m => m.timestamp < export.end_date.Value).Count();

                // A range with no messages yields an empty list, never null.
                if (totalCount == 0)//no results - empty list
                {
                    return Enumerable.Empty<MessageRangeChunk>().ToList();
                }

                List<MessageRangeChunk> chunks = new List<MessageRangeChunk>();
                DateTime chunkStartDate = export.start_date.Value;
                // Loops once per chunkSize of the total count; chunkSize must be positive or i
                // never advances and the loop does not end.
                for (int i = 0; i < totalCount; i += chunkSize)
                {
                    // The chunk end (exclusive) is the timestamp of the message after the next
                    // chunkSize messages from chunkStartDate, e.g. with chunkSize 1000 it is the
                    // 1001st message's timestamp, or the export end when fewer remain.
                    DateTime chunkEndDate = context.message.AsNoTracking().Where(m => m.message_definition_id == export.message_definition_id.Value)
                                                .Where(m => m.timestamp >= chunkStartDate)
                                                .Where(m => m.timestamp < export.end_date.Value)
                                                .OrderBy(m => m.timestamp).Select(m => (DateTime?)m.timestamp).Skip(chunkSize).FirstOrDefault() ?? export.end_date.Value;
                    // Every chunk keeps Skip 0 and Take chunkSize, so a reader takes at most
                    // chunkSize rows from the chunk's start date.
                    chunks.Add(new MessageRangeChunk { MessageDefinitionId = export.message_definition_id.Value, StartDate = chunkStartDate, EndDate = chunkEndDate, Skip = 0, Take = chunkSize });

                    // The next chunk starts at this chunk's (exclusive) end date, so a message
                    // stamped at a boundary falls in one chunk only.
                    chunkStartDate = chunkEndDate;
                }
                return chunks;
            }
        }

        /// <summary>
        /// Same chunking as the export overload but with explicit arguments; the same exclusive
        /// end and positive chunkSize rule apply.
        /// </summary>
        public List<MessageRangeChunk> GetMessageChunks(Guid messageDefinitionId, DateTime startDate, DateTime endDate, int chunkSize)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow
                var totalCount = context.message.AsNoTracking().Where(m => m.message_definition_id == messageDefinitionId).Where(m => m.timestamp >= startDate).Where(m => m.timestamp < endDate).Count();
                if (totalCount == 0)//no results - empty list
                {
                    return Enumerable.Empty<MessageRangeChunk>().ToList();
                }

                List<MessageRangeChunk> chunks = new List<MessageRangeChunk>();
                DateTime chunkStartDate = startDate;
                for (int i = 0; i < totalCount; i += chunkSize)
                {
                    DateTime chunkEndDate = context.message.AsNoTracking().Where(m => m.message_definition_id == messageDefinitionId)
                                                .Where(m => m.timestamp >= chunkStartDate)
                                                .Where(m => m.timestamp < endDate)
                                                .OrderBy(m => m.timestamp).Select(m => (DateTime?)m.timestamp).Skip(chunkSize).FirstOrDefault() ?? endDate;
                    chunks.Add(new MessageRangeChunk { MessageDefinitionId = messageDefinitionId, StartDate = chunkStartDate, EndDate = chunkEndDate, Skip = 0, Take = chunkSize });

                    chunkStartDate = chunkEndDate;
                }
                return chunks;
            }
        }

        #endregion
    }
}
