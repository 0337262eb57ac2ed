using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf.Models.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.NetCdf.Repositories
{
    /// <summary>
    /// Provides access to messages in the context of the NetCDF export.
    /// These methods optimize for checking counts for performance.
    /// </summary>
    public interface INetCdfMessageRepository
    {
        /// <summary>
        /// Provides a count of messages to export for the given definition type and date range. 
        /// </summary>
        /// <param name="export">Export queue item to get the count for.</param>
        /// <returns>Count of messages for the defined time range.</returns>
        int CountForExport(netcdf_export_queue export);

        /// <summary>
        /// Provides a count of messages to export for the given definition type and date range. 
        /// </summary>
        /// <param name="messageDefinitionId">Message definition Id to get the count for.</param>
        /// <param name="startDate">Earliest message Received Time to evaluate (Inclusive).</param>
        /// <param name="endDate">Latest message Received Time allowed in results (Inclusive).</param>
        /// <returns>Count of messages for the defined time range.</returns>
        int CountForRange(Guid messageDefinitionId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Returns the messages for the given chunk. Make sure you have a <see cref="MessageRangeChunk.ChunkResultCount"/>
        /// set on your chunk by using the <see cref="GetMessageChunks(netcdf_export_queue, int)"/> or
        /// <see cref="GetMessageChunks(Guid, DateTime, DateTime, int)"/> method.
        /// </summary>
        /// <param name="chunk">The chunk to export.</param>
        /// <returns>The CFE message records for the chunk.</returns>
        IEnumerable<message> GetMessagesForChunk(MessageRangeChunk chunk);

        /// <summary>
        /// Returns the messages for the given chunk. Make sure you have a <see cref="MessageRangeChunk.ChunkResultCount"/>
        /// set on your chunk by using the <see cref="GetMessageChunks(netcdf_export_queue, int)"/> or
        /// <see cref="GetMessageChunks(Guid, DateTime, DateTime, int)"/> method.
        /// </summary>
        /// <param name="context">The context to execute the query on, prepared outside this class for experienced users.</param>
        /// <param name="chunk">The chunk to export.</param>
        /// <returns>The CFE message records for the chunk.</returns>
        IEnumerable<message> GetMessagesForChunk(callarelEntities context, MessageRangeChunk chunk);

        /// <summary>
        /// Returns the messages, async, for the given chunk. Make sure you have a <see cref="MessageRangeChunk.ChunkResultCount"/>
        /// set on your chunk by using the <see cref="GetMessageChunks(netcdf_export_queue, int)"/> or
        /// <see cref="GetMessageChunks(Guid, DateTime, DateTime, int)"/> method.
        /// </summary>
        /// <param name="chunk">The chunk to export.</param>
        /// <param name="token">Cancellation token to cancel the query</param>
        /// <returns>The CFE message records for the chunk.</returns>
        Task<IEnumerable<message>> GetMessagesForChunkAsync(MessageRangeChunk chunk, CancellationToken token);

        /// <summary>
        /// Returns the chunks of messages for the given queue row, where chunk size controls
        /// how many messages are in each chunk. The exact chunk size may not be 100%
        /// honored to maintain dates in the chunk.
        /// </summary>
        /// <param name="export">Export queue row to load chunks for.</param>
        /// <param name="chunkSize">The number of messages in each chunk (the last chunk will be a remainder size). The chunk size is not exact to keep messages with the same time together.</param>
        /// <returns>A list of <see cref="MessageRangeChunk"/>'s to load and export to a data file.</returns>
        List<MessageRangeChunk> GetMessageChunks(netcdf_export_queue export,
            int chunkSize);

        /// <summary>
        /// Returns the chunks of messages for the given criteria, where chunk size controls
        /// how many messages are in each chunk. The exact chunk size may not be 100%
        /// honored to maintain dates in the chunk.
        /// </summary>
        /// <param name="messageDefinitionId">Message definition Id to get chunks for.</param>
        /// <param name="startDate">Earliest message Received Time to evaluate (Inclusive).</param>
        /// <param name="endDate">End of the message Received Time range (Exclusive).</param>
        /// <param name="chunkSize">The number of messages in each chunk (the last chunk will be a remainder size). The chunk size is not exact to keep messages with the same time together.</param>
        /// <returns>A list of <see cref="MessageRangeChunk"/>'s to load and export to a data file.</returns>
        List<MessageRangeChunk> GetMessageChunks(Guid messageDefinitionId, DateTime startDate, DateTime endDate, int chunkSize);
    }
}
