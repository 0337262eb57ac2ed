/*
 * Runs parent export jobs one at a time on a single long-running consumer, splitting each into
 * child exports that are written to files in parallel and then zipped. Open creates the queue and
 * the id-to-CancellationTokenSource map and starts ProcessExports; Export registers a token source
 * and enqueues the job; CancelExport signals that source and marks records Cancelled. For each
 * parent, ProcessExport asks NetCdfExportService for children and runs them through
 * ProcessChildExport, which streams message chunks from a producer task into a file writer. The
 * map doubles as the set of live jobs: an entry lives from Export until ProcessExports' finally
 * removes it, and Close waits for it to empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.NetCdf.Data;
using CALLAREL.NetCdf.Helpers;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Models.Data;
using CALLAREL.NetCdf.Repositories;

namespace CALLAREL.NetCdf
{
    public class ExportManager : IExportManager, IDisposable
    {
        /// <summary>
        /// Number of messages requested per chunk from the message repository; read once per
        /// process from app settings, default 10000.
        /// </summary>
        private static readonly int CHUNK_SIZE = AppSettingsManager.GetSetting("MaxDatabaseMessagesChunkSize", 10000);
        /// <summary>
        /// Limit on child tasks tracked at once inside one parent export, default 10. With 10, the
        /// eleventh child is started and added, the count becomes 11, and ProcessExport then waits
        /// for any one of them to finish before creating the twelfth.
        /// </summary>
        private static readonly int MAX_TASKS = AppSettingsManager.GetSetting("MaxExportTasks", 10);

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Work queue between Export, the producer, and ProcessExports, the single consumer;
        /// recreated on each Open.
        /// </summary>
        private BlockingCollection<netcdf_export_queue> _pendingExports;
        /// <summary>
        /// Maps an export queue id to its cancellation source; an id stays present from Export
        /// until processing ends, which is how duplicate queuing is rejected and how Close tells
        /// that work is still running.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> _exportCancellationDict;

        private Task _processingTask;

        private readonly INetCdfExportRepository _exportRepository;
        private readonly INetCdfMessageRepository _messageRepository;
        private readonly NetCdfExportService _netCdfExportService;
        private readonly NetCdfExportFileHandler _exportFileHandler;

        private bool _disposed;
        public bool IsOpen { get; private set; }

        public ExportManager(
            INetCdfExportRepository exportRepository,
            INetCdfMessageRepository messageRepository, NetCdfExportService netCdfExportService, NetCdfExportFileHandler exportFileHandler)
        {
            _exportRepository = exportRepository;
            _messageRepository = messageRepository;
            _netCdfExportService = netCdfExportService;
            _exportFileHandler = exportFileHandler;
        }

        public void Open()
        {
            // Repeated Open calls return here, so only one consumer task is started per open
            // period.
            if (IsOpen)
                return;

            _pendingExports = new BlockingCollection<netcdf_export_queue>();
            _exportCancellationDict = new ConcurrentDictionary<int, CancellationTokenSource>();

            // LongRunning asks the scheduler for a dedicated thread for the blocking consuming
            // loop; because ProcessExports returns void, this task completes when the method first
            // yields, not when the loop ends.
            _processingTask = Task.Factory.StartNew(ProcessExports, TaskCreationOptions.LongRunning);

            IsOpen = true;
        }
        public void Close()
        {
            if (!IsOpen)
                return;

            // CompleteAdding comes first so Export rejects new jobs and the consumer loop ends
            // once the queue drains; then both queued and running jobs are signalled, and queued
            // ones fail their first token check and are recorded as Cancelled.
            _pendingExports.CompleteAdding();
            foreach (var cancellationTokenSource in _exportCancellationDict.Values)
                cancellationTokenSource.Cancel();

            // Polls once per second, up to 60 times, for ProcessExports to remove the remaining
            // entries as their jobs end.
            var retry = 0;
            while (_exportCancellationDict.Count > 0 && retry++ < 60)
            {
                Thread.Sleep(1000);
            }

            // No exception is raised on timeout; IsOpen still becomes false with entries left.
            if(_exportCancellationDict.Count > 0)
            {
                _logger.Warn("Exports were unable to be cancelled after waiting 60 seconds. Closing the Export Manager before all exports have completed is not advised.");
            }

            IsOpen = false;
        }

        /// <summary>
        /// Returns false without queuing when Close has already run or the same queue id is already
        /// registered; the token source is added before the item is enqueued so the consumer finds
        /// it when it dequeues the item.
        /// </summary>
        public bool Export(netcdf_export_queue export)
        {
            if (!_pendingExports.IsAddingCompleted)
            {
                if (_exportCancellationDict.TryAdd(export.netcdf_export_queue_id, new CancellationTokenSource()))
                {
                    _pendingExports.Add(export);
                    _logger.Trace($"Export {export.Serialize()} has been queued for processing.");
                    return true;
                }
                else
                {
                    _logger.Warn($"Unable to queue Export {export.Serialize()}. Export has already been queued for processing.");
                    return false;
                }
            }
            else
            {
                _logger.Warn($"Unable to queue Export {export.Serialize()}. Export Manager is no longer accepting export tasks.");
                return false;
            }
        }

        /// <summary>
        /// Signals the job's token and updates records. When this manager holds the id, records are
        /// marked Cancelled here only if the parent is still Ready, meaning not yet started, since
        /// ProcessExport moves it to WaitingOnChildren first; a started job is recorded by
        /// ProcessExports' cancellation catch. An id unknown here but present in the repository
        /// gets the parent and its children marked Cancelled directly.
        /// </summary>
        public bool CancelExport(int id)
        {
            if (_exportCancellationDict.TryGetValue(id, out var source))
            {
                _logger.Info($"Cancelling export [id: {id}]...");
                // Cancel only requests; running code stops at its next token check or cancellable
                // wait.
                source.Cancel();

                var parent = _exportRepository.FindById(id);
                if (parent.netcdf_export_status_id == (int)NetCdfExportStatus.Ready)
                    CancelExport(parent);

                return true;
            }
            else
            {
                var parent = _exportRepository.FindById(id);
                if (parent != null)
                {
                    _logger.Warn($"Export [id: {id}] was found in the repository but was not managed by this service. " +
                        $"This indicates that the service either ended unexpectedly or otherwise was wrongly terminated. See logs for details.");
                    CancelExport(parent);

                    return true;
                }
                else
                {
                    _logger.Warn($"Export [id: {id}] could not be cancelled because it was not found.");
                    return false;
                }
            }
        }

        /// <summary>
        /// async void on the consumer thread: the loop runs on a pool thread after its first await,
        /// and an exception other than OperationCanceledException is logged and marks the export
        /// as CompletedWithException.
        /// </summary>
        private async void ProcessExports()
        {
            // Held in a local so the loop keeps using this map even after Dispose clears the
            // field.
            var exportCancellationDict = _exportCancellationDict;
            // Blocks until an item arrives and ends after CompleteAdding once the queue is empty,
            // so parents run strictly one after another in queue order.
            foreach (var export in _pendingExports.GetConsumingEnumerable())
            {

                if (exportCancellationDict.TryGetValue(export.netcdf_export_queue_id, out var source))
                {
                    var token = source.Token;
                    try
                    {
                        _logger.Info("Starting processing of Export " + export.Serialize());
                        await ProcessExport(export, token).ConfigureAwait(false);
                        _logger.Info("Export " + export.Serialize() + " completed successfully!");
                    }
                    catch (OperationCanceledException)
                    {
                        _exportRepository.SetStatus(export, NetCdfExportStatus.Cancelled);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error processing Export " + export.Serialize());
                        // The status update is wrapped so a repository failure is only logged and
                        // cannot escape this async void method, where no caller could catch it.
                        try
                        {
                            _exportRepository.SetStatus(export, NetCdfExportStatus.CompletedWithException);
                        }
                        catch (Exception statusEx)
                        {
                            _logger.Error(statusEx, "Unable to set error status for Export " + export.Serialize());
                        }
                    }
                    finally
                    {
                        // Removing the entry lets the same id be queued again and counts the job
                        // as finished for Close's wait; the source is disposed after removal.
                        if (exportCancellationDict.TryRemove(export.netcdf_export_queue_id, out var removed))
                        {
                            removed.Dispose();
                        }
                    }
                }
                else
                {
                    _logger.Warn("Cancellation Token was not found for Export " + export.Serialize() + ". This should have been added when the export was initially queued up.");
                }
            }
        }

        /// <summary>
        /// Marks the parent WaitingOnChildren, persists its child records through CreateChildren,
        /// runs each child on the thread pool, then zips the finished child files. A child's
        /// failure or cancellation is caught inside its own task and recorded on that child rather
        /// than ending the parent.
        /// </summary>
        private async Task ProcessExport(netcdf_export_queue export, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _exportRepository.SetStatus(export, NetCdfExportStatus.WaitingOnChildren);

            var childJobs = _netCdfExportService.CreateChildren(export);

            var tasks = new List<Task>();

            foreach (var child in childJobs)
            {
                var task = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessChildExport(child, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _exportRepository.SetStatus(child.Id, NetCdfExportStatus.Cancelled);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error processing child export " + ((netcdf_export_queue)child).Serialize());
                        _exportRepository.SetStatus(child.Id, NetCdfExportStatus.CompletedWithException);
                    }
                });

                tasks.Add(task);

                while (tasks.Count > MAX_TASKS)
                {
                    var finishedTask = await Task.WhenAny(tasks).ConfigureAwait(false);
                    tasks.Remove(finishedTask);
                }
            }

            // Waits for the remaining children; each child task has already handled its own
            // exceptions.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // After a cancellation the children are already marked Cancelled; this throw stops the
            // parent from being zipped and marked CompletedSuccessfully, and ProcessExports
            // records it Cancelled instead.
            token.ThrowIfCancellationRequested();

            // all child exports are finished, zip up the files
            _logger.Trace("Finalizing Export " + export.Serialize() + "...");
            // Only children whose status is CompletedSuccessfully go into the zip, so failed or
            // cancelled children are left out.
            var zippedExport = _exportFileHandler.ZipAllChildExports(export);
            _exportRepository.SetOutputFile(export, zippedExport);
            _exportRepository.SetStatus(export, NetCdfExportStatus.CompletedSuccessfully);
        }

        /// <summary>
        /// Producer and consumer per child: a background task loads each CHUNK_SIZE message range
        /// into an unbounded BlockingCollection while this method writes chunks to the file as they
        /// arrive. The child is marked CompletedSuccessfully only if both the writing and the
        /// producer finish without throwing.
        /// </summary>
        private async Task ProcessChildExport(ChildExportModel export, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            _logger.Info("Processing child export " + ((netcdf_export_queue)export).Serialize());
            _exportRepository.SetStatus(export.Id, NetCdfExportStatus.Processing);

            using (var chunks = new BlockingCollection<IEnumerable<message>>())
            {
                var getMessageTask = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var range in _messageRepository.GetMessageChunks((netcdf_export_queue)export, CHUNK_SIZE))
                        {
                            token.ThrowIfCancellationRequested();

                            var chunk = await _messageRepository.GetMessagesForChunkAsync(range, token).ConfigureAwait(false);

                            chunks.Add(chunk);
                        }
                    }
                    finally
                    {
                        // CompleteAdding in finally lets the writer's consuming loop end whether
                        // the producer finishes, is cancelled or throws.
                        chunks.CompleteAdding();
                    }

                }, token);

                try
                {
                    var stopWatch = Stopwatch.StartNew();
                    using (var writer = GetWriter(export))
                    {
                        try
                        {
                            writer.Open(token);
                            writer.WriteDeviceConfigurationData(export.XmlReleaseId, export.XmlReleaseDate);
                            writer.WriteExportData((netcdf_export_queue)export);

                            // Passing the token lets cancellation break out of a wait for the next
                            // chunk.
                            foreach (var chunk in chunks.GetConsumingEnumerable(token))
                                writer.WriteMessageData(chunk);
                        }
                        finally
                        {
                            // Runs even on failure or cancellation, so a partial file is still
                            // closed and recorded as the child's output file.
                            writer.Close();
                            _exportRepository.SetOutputFile(export.Id, writer.FileName);
                        }
                    }

                    stopWatch.Stop();
                    _logger.Info($"Write export ({export.Id}) finished for message {export.MessageDefinitionModel.DisplayName}. Time: {stopWatch.Elapsed}");
                }
                finally
                {
                    // Awaiting the producer here surfaces its exceptions and ensures it has
                    // finished adding before the collection is disposed.
                    await getMessageTask.ConfigureAwait(false);
                }
            }

            _exportRepository.SetStatus(export.Id, NetCdfExportStatus.CompletedSuccessfully);

            _logger.Trace("Finished processing child export " + ((netcdf_export_queue)export).Serialize());
        }

        /// <summary>
        /// The RawFile format gets a RawFileWriter and every other format gets NetCdfDataSetWriter;
        /// the path from GetOutputFilenameAndPath ends in txt for RawFile and nc otherwise.
        /// </summary>
        private IExportWriter GetWriter(ChildExportModel export)
        {
            var path = _exportFileHandler.GetOutputFilenameAndPath(export.MessageDefinitionModel, (netcdf_export_queue)export);

            if (export.Format == NetCdfExportFormat.RawFile)
                return new RawFileWriter(export.MessageDefinitionModel, path);

            return new NetCdfDataSetWriter(export.MessageDefinitionModel, path);
        }

        /// <summary>
        /// Marks the parent and every child record the repository returns as Cancelled; no files
        /// are touched.
        /// </summary>
        private void CancelExport(netcdf_export_queue parent)
        {
            _logger.Trace($"Cleaning up cancelled Export " + parent.Serialize() + "...");

            // set this status to prevent the export manager from looking for this export again after clean up
            _exportRepository.SetStatus(parent, NetCdfExportStatus.Cancelled);

            foreach (var child in _exportRepository.GetChildren(parent))
            {
                _exportRepository.SetStatus(child, NetCdfExportStatus.Cancelled);
            }

            _logger.Trace($"Export " + parent.Serialize() + " was successfully cancelled");
        }


        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Close runs only on the Dispose() path; the queue, map and task references are then
        /// cleared, and the _disposed flag makes later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if(disposing)
            {
                _logger.Debug("Disposing of NetCdf Export Manager");
                Close();
            }

            _pendingExports = null;
            _exportCancellationDict = null;
            _processingTask = null;

            _disposed = true;
        }
    }
}
