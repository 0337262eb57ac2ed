using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Collections.Generic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CALLAREL.NetCdf.Data
{
    /// <summary>
    /// Writes one plain text line per message of a single message definition, batching incoming
    /// messages in a queue of MESSAGE_THRESHOLD before they reach the file.
    /// </summary>
    public class RawFileWriter : IExportWriter
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Messages are written in batches of this many; a partial batch is written only when Close
        /// flushes the queue.
        /// </summary>
        private const int MESSAGE_THRESHOLD = 50;
        private readonly MessageDefinitionModel _messageDefinition;
        private CancellationToken _token;

        private ThresholdQueue<message> _messageQueue;
        private StreamWriter _writer;
        private bool _disposed;

        /// <summary>
        /// Instantiate new instance of <see cref="RawFileWriter"/>.
        /// </summary>
        /// <param name="messageDefinition">The <see cref="MessageDefinitionModel"/> who's raw messages this writer will write.</param>
        /// <param name="filePath">The file path to write the raw data to.</param>
        /// <exception cref="ArgumentNullException">Throws is either the <paramref name="messageDefinition"/> 
        /// or <paramref name="filePath"/> is null.</exception>
        public RawFileWriter(MessageDefinitionModel messageDefinition, string filePath)
        {
            _messageDefinition = messageDefinition ?? throw new ArgumentNullException(nameof(messageDefinition));
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>
        /// Gets the file path the data is written to.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Gets the <see cref="Guid"/> for the message definition to write.
        /// </summary>
        public Guid MessageDefinitionId => _messageDefinition.ID;

        /// <summary>
        /// Gets whether the writer is open.
        /// </summary>
        public bool IsOpen { get; private set; }


        /// <inheritdoc cref="IExportWriter.FileName"/>
        public string FileName => Path.GetFileName(FilePath);

        /// <inheritdoc cref="IExportWriter.WriteDeviceConfigurationData(Guid, DateTime)"/>
        public bool WriteDeviceConfigurationData(Guid xmlReleaseId, DateTime releaseDate)
        {
            // Does nothing for RawFiles...
            return true;
        }

        /// <inheritdoc cref="IExportWriter.WriteExportData(netcdf_export_queue)"/>
        public bool WriteExportData(netcdf_export_queue export)
        {
            // Does nothing for RawFiles...
            return true;
        }

        private void WriteFileHeader()
        {
            // The file header is a single comma-separated line naming the three columns each
            // message line holds.
            _writer.WriteLine($"ACQ Timestamp (Server Time in UTC), MessageID, Data Value For: {_messageDefinition.Name}");
        }

        /// <inheritdoc cref="IExportWriter.Open(CancellationToken)"/>
        public void Open(CancellationToken token = default)
        {
            // A second Open is ignored, so the token, queue and file from the first call stay in
            // use.
            if (IsOpen)
                return;

            // The same token gates batch writes and aborts a batch part way through, so
            // cancellation can leave a file with some lines of a batch written.
            _token = token;

            _messageQueue = new ThresholdQueue<message>(MESSAGE_THRESHOLD);
            _messageQueue.ThresholdReached += OnMessageThresholdReached;

            // File.Create truncates any existing file at FilePath.
            _writer = new StreamWriter(File.Create(FilePath));

            WriteFileHeader();

            // IsOpen is set last, so if creating the file throws, a later Open tries again.
            IsOpen = true;
        }

        /// <inheritdoc cref="IExportWriter.Close"/>
        public void Close()
        {
            if (!IsOpen)
                return;

            // Flush the message queue
            _messageQueue.CompleteAdding();
            // Draining the queue must happen before the writer is disposed, because the flushed
            // batch is written through it.
            _messageQueue.Flush();

            _messageQueue.ThresholdReached -= OnMessageThresholdReached;

            // Write File Closing data
            _writer.Flush();
            // After this the writer and queue are not recreated until Open runs again; Open builds
            // a new queue and file.
            _writer.Dispose();

            IsOpen = false;
        }

        private void OnMessageThresholdReached(object sender, ThresholdReachedEventArgs<message> args)
        {
            // A batch that arrives after cancellation is dropped without writing it.
            if (!_token.IsCancellationRequested)
            {
                WriteMessageData(args.Items);
            }
        }

        /// <inheritdoc cref="IExportWriter.WriteMessageData(message)"/>
        public void WriteMessageData(message message)
        {
            // If we are not adding, simply return
            if (_messageQueue.IsAddingCompleted)
                return;

            // Before Open the queue is null, so calling this before Open throws.
            _messageQueue.Add(message);
        }

        /// <inheritdoc cref="IExportWriter.WriteMessageData(IEnumerable{message})"/>
        public void WriteMessageData(IEnumerable<message> messages)
        {
            foreach (var msg in messages)
            {
                // Cancellation throws out of the loop, outside the catch below, so it reaches the
                // caller rather than being logged per message.
                _token.ThrowIfCancellationRequested();

                try
                {
                    if (msg == null)
                    {
                        _logger.Debug("Skipping null message");
                        continue;
                    }

                    // Messages of another definition are skipped so the file only holds its own
                    // definition id.
                    if (msg.message_definition_id != MessageDefinitionId)
                    {
                        _logger.Debug($"Invalid message for RawFileWriter with " +
                                      $"Message Definition Id {MessageDefinitionId}: " +
                                      $"{msg.message_definition_id}");
                        continue;
                    }
                       
                    // empty messages are invalid
                    if (string.IsNullOrWhiteSpace(msg.message_value))
                    {
                        _logger.Debug($"Skipping file storage of empty message from: {MessageDefinitionId}");
                        continue;
                    }
                    
                    // The "u" format writes the timestamp as given, for example 2020-01-02
                    // 03:04:05Z, with no conversion to UTC.
                    _writer.WriteLine($"{msg.timestamp:u}, " +
                                      $"{msg.message_definition_id}, " +
                                      $"{msg.message_value}");
                }
                catch (Exception e)
                {
                    // A failing message is logged and skipped so the rest of the batch is still
                    // written.
                    _logger.Error($"Error writing message to file");
                    _logger.Trace(e);
                }
            }

        }

        public void Dispose()
        {
            Dispose(true);
        }


        /// <inheritdoc cref="IDisposable.Dispose"/>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Close();
            }

            // Fields are cleared even when not disposing, so no later call on this instance can
            // use them.
            _token = default;
            _messageQueue = null;
            _writer = null;
            _disposed = true;
        }
    }
}
