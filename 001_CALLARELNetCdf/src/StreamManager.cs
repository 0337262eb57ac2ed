/*
 * Queues incoming messages and writes them on one foreground worker thread, using a NetCDF writer
 * per message definition. The first message for a definition creates an export queue row and an
 * output file for it. Open builds fresh queue and writer collections and starts the worker, Stream
 * enqueues, and Close stops accepting, waits for the worker and then disposes every writer. One
 * lock object is shared by the worker's writes, writer creation and Close, so no writer is
 * disposed in the middle of a write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.NetCdf.Data;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Repositories;

namespace CALLAREL.NetCdf
{
    public class StreamManager : IDisposable
    {
        #region [ Fields ]

        private readonly Logger                      _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The worker already holds this lock when GetOutput locks it again, which Monitor allows
        /// on the same thread.
        /// </summary>
        private readonly object                      _outputGeneratorLock = new object();
        private readonly INetCdfExportRepository     _exportRepository;
        private readonly IDeviceConfigurationRepository _deviceConfigurationRepository;
        private readonly NetCdfExportFileHandler     _exportFileHandler;

        private ConcurrentDictionary<Guid, NetCdfDataSetWriter> _outputs;
        private BlockingCollection<message> _pendingMessages;
        private Thread _processingThread;

        private bool _disposed;

        #endregion

        #region [ Properties ]

        public bool IsOpen { get; private set; }

        #endregion
        
        #region [ Constructors ]

        public StreamManager(INetCdfExportRepository exportRepository,
            IDeviceConfigurationRepository deviceConfigurationRepository,
            NetCdfExportFileHandler exportFileHandler)
        {
            _exportRepository = exportRepository;
            _deviceConfigurationRepository = deviceConfigurationRepository;
            _exportFileHandler = exportFileHandler;
        }

        #endregion

        #region [ Methods ]

        public void Open()
        {
            if (IsOpen)
                return;

            _outputs       = new ConcurrentDictionary<Guid, NetCdfDataSetWriter>();
            _pendingMessages = new BlockingCollection<message>();

            // A foreground thread keeps the process running until the worker loop ends. IsOpen is
            // set before Start so the worker does not see false and stop at its first message.
            _processingThread = new Thread(ProcessMessages) { IsBackground = false };
            IsOpen = true;
            _processingThread.Start();
        }

        public void Close()
        {
            if (!IsOpen)
                return;

            // From here Stream returns false, and the worker leaves its loop once the queue is
            // empty.
            _pendingMessages.CompleteAdding();

            int sleepCounter = 0;

            // Waits at most 60 one-second sleeps for the worker. Messages still queued after that
            // are not written, because the worker stops once IsOpen turns false.
            while (_processingThread.IsAlive && sleepCounter++ < 60)
                Thread.Sleep(1000);

            if (_pendingMessages.Count > 0)
            {
                _logger.Warn(
                    "Messages are still pending and haven't been written to their corresponding output." +
                    "Closing the StreamManager before all messages have been written is not advised."
                );
            }

            // The lock waits for any write in progress; the worker stops once IsOpen is false.
            lock (_outputGeneratorLock)
            {
                foreach (NetCdfDataSetWriter output in _outputs.Values)
                    output.Dispose();

                _outputs.Clear();

                IsOpen = false;
            }
        }

        #region [ StreamProcessor ]

        private void ProcessMessages()
        {
            // Blocks until a message arrives and ends only after CompleteAdding with an empty
            // queue. An exception from a writer is logged and the next message is processed.
            foreach (message message in _pendingMessages.GetConsumingEnumerable(CancellationToken.None))
            {
                lock (_outputGeneratorLock)
                {
                    if (!IsOpen)
                        break;

                    try
                    {
                        NetCdfDataSetWriter output = GetOutput(message.message_definition_id);
                        output.WriteMessageData(message);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Failed to write message for MessageDefinition {message.message_definition_id}");
                    }
                }
            }
        }

        #endregion

        #region [ Adding new messages ]

        public bool Stream(message message)
        {
            // Open must have been called first, since the queue is created there; before that this
            // throws on the null queue.
            if (_pendingMessages.IsAddingCompleted == false)
            {
                _pendingMessages.Add(message);
                return true;
            }

            _logger.Warn("Unabled to queue message for writing. Stream Manager is no longer accepting messages");

            return false;
        }

        #endregion

        #region [ IO methods for outputs ]

        private NetCdfDataSetWriter GetOutput(Guid messageDefinitionId)
        {
            // The fast path runs without the lock. On a miss, a writer is created and registered
            // under the lock, and if another entry was added first, the existing writer is used
            // instead of the new one.
            if (!_outputs.TryGetValue(messageDefinitionId, out NetCdfDataSetWriter output))
            {
                lock (_outputGeneratorLock)
                {
                    _logger.Trace($"Generating output for Streaming messages with id {messageDefinitionId}");

                    output = GenerateOutput(messageDefinitionId);

                    if (!_outputs.TryAdd(messageDefinitionId, output))
                        _outputs.TryGetValue(messageDefinitionId, out output);

                    // Writers are opened once, when first registered here.
                    if (!output.IsOpen)
                    {
                        output.Open();
                        _logger.Debug("Opened NetCdfDataSetWriter for " +
                                      $"MessageDefinition {output.MessageDefinitionId}");
                    }
                }
            }

            return output;
        }

        private NetCdfDataSetWriter GenerateOutput(Guid messageDefinitionId)
        {
            var config = _deviceConfigurationRepository.CurrentDeviceConfiguration;

            // Type 2 marks a streaming export, which GetConfigModel resolves from the current
            // configuration. Start and end both take the release timestamp, and the row is saved
            // before the filename is built from it.
            netcdf_export_queue export = new netcdf_export_queue
            {
                message_definition_id   = messageDefinitionId,
                start_date              = config.ReleaseTimestamp,
                end_date                = config.ReleaseTimestamp,
                netcdf_export_status_id = 2,
                netcdf_export_type_id   = 2,
                netcdf_export_format_id = 1
            };
            this._exportRepository.AddOrUpdate(export);

            var messageDefinition = config.ConfigModels[messageDefinitionId] as MessageDefinitionModel;

            string fileName = _exportFileHandler.GetOutputFilenameAndPath(
                messageDefinition, 
                export);


            var output = new NetCdfDataSetWriter(messageDefinition, fileName);
            // Records the writer's FileName on the saved row.
            _exportRepository.SetOutputFile(export, output.FileName);
            return output;
        }

        #endregion

        #region [ IDisposable : Dispose ]

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing. The fields are cleared after Close, so Stream must not be
            // called after Dispose, while Open would rebuild them because IsOpen is false.
            if (_disposed) return;

            if (disposing)
            {
                Close();
                _logger.Info("Disposing of NetCdf Stream Manager");
            }

            _outputs = null;
            _pendingMessages = null;
            _processingThread = null;

            _disposed = true;
        }

        #endregion

        #endregion
    }
}
