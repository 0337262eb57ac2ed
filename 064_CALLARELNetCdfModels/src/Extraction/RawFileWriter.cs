using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Common.Collections.Generic;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CALLAREL.NetCdf.Models.Extraction
{
    /// <summary>
    /// A writer for CoreWorx raw files.  Takes identifying information and a file path and
    /// allows to write values to the given file path.  The writer uses caching to better
    /// block array writes.
    /// </summary>
    /// <remarks>
    /// <para>CoreWorx writes raw files in the following format.</para>
    /// <para>ACQ Timestamp (Server Time in UTC), MessageID, Data Value For: Parent Message Definition Name</para>
    /// <para>Timestamp placeholder, Message Id placehold, the value</para>
    /// </remarks>
    public class RawFileWriter : IDisposable
    {
        //Use a threshold queue to block write operations with .Net StreamWriter
        //.Net StreamWriter handles flushes to ensure that data is consistently persisted.
        const int MESSAGE_THRESHOLD = 50;

        /// <summary>
        /// Set in Open and read on every write; cancelling it makes buffered batches drop and stops
        /// the list writer with an exception.
        /// </summary>
        private CancellationToken _token;
        private ThresholdQueue<message> _messageQueue;
        private StreamWriter _writer;

        private bool _disposed;

        private readonly MessageDefinitionModel _messageDefinition;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initialize the file writer with given properties
        /// </summary>
        /// <param name="messageDefinition">The Message Definition ID that the outputs should match</param>
        /// <param name="filePath">The path to write to</param>
        /// <exception cref="ArgumentNullException">Thrown when messageDefinition or filePath is null</exception>
        public RawFileWriter(MessageDefinitionModel messageDefinition, string filePath)
        {
            _messageDefinition = messageDefinition ?? throw new ArgumentNullException(nameof(messageDefinition));
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>
        /// Gets the file path for the writer
        /// </summary>
        /// <remarks>
        /// Can be used to test where the file point is, file size; useful for debugging
        /// </remarks>
        public string FilePath { get; }
        
        /// <summary>
        /// Gets the message definition that the writer is using to filter against
        /// </summary>
        public Guid MessageDefinitionId => _messageDefinition.ID;

        /// <summary>
        /// Gets whether the current stream has been opened for writing
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Open an output stream for writing to the given file.
        /// If the stream is already open, no action is taken.
        /// </summary>
        public void Open(CancellationToken token = default)
        {
            if (IsOpen)
                return;

            _token = token;

            // A new queue is built on each Open, so a writer that was closed can be opened again,
            // and File.Create then truncates the file.
            _messageQueue = new ThresholdQueue<message>(MESSAGE_THRESHOLD);
            _messageQueue.ThresholdReached += OnMessageThresholdReached;
            
            _writer = new StreamWriter(File.Create(FilePath));

            // The header goes first, before any buffered batch can reach the stream.
            WriteFileHeader();
            IsOpen = true;
        }

        /// <summary>
        /// Close the stream to the underlying file.  Flushes all of the messages currently
        /// stored in memory before closing.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
                return;

            // Adding is completed before the flush so messages that arrive during the final flush
            // are dropped instead of being left unwritten.
            _messageQueue.CompleteAdding();
            _messageQueue.Flush();
            _messageQueue.ThresholdReached -= OnMessageThresholdReached;

            // Writer is flushed after the queue flush, because the queue flush writes through the
            // threshold handler into this writer.
            _writer.Flush();
            _writer.Dispose();

            IsOpen = false;
        }

        /// <summary>
        /// Write the buffered messages to disk.
        /// </summary>
        /// <remarks>
        /// <para>If the user has indicated that the <see cref="RawFileWriter"/> needs to be aborted, the threshold
        /// event will be ignored, causing an overflow condition within the queue.</para>
        /// <para>The queue is needed since calls to FileStream.Write block the thread, indefinitely in some 
        /// cases.</para>
        /// </remarks>
        private void OnMessageThresholdReached(object sender, ThresholdReachedEventArgs<message> args)
        {
            // A cancelled token skips the write, and these items are then lost.
            if (_token.IsCancellationRequested)
                return;

            WriteMessageData(args.Items);
        }

        /// <summary>
        /// Write the CoreWorx header to the file
        /// </summary>
        private void WriteFileHeader()
        {
            _writer.WriteLine("ACQ Timestamp (Server Time in UTC), MessageID, Data Value For: " + _messageDefinition.Name);
        }

        /// <summary>
        /// Buffer's a message for write to disk
        /// </summary>
        /// <param name="message">The message to write.  Must match the MessageDefinitionId.</param>
        public void WriteMessageData(message message)
        {
            // After Close, single messages are silently ignored; before Open, _messageQueue is
            // null and this throws.
            if (_messageQueue.IsAddingCompleted)
                return;

            _messageQueue.Add(message);
        }

        /// <summary>
        /// Write a set of messages to the file, in CoreWorx message format:
        /// ###### Timestamp, 84CEC9DA-9D05-4B26-BB83-8AC7C9C8EBB1, 2.7181459
        /// </summary>
        /// <param name="messages"></param>
        public void WriteMessageData(IEnumerable<message> messages)
        {
            foreach (var message in messages)
            {
                // Cancellation ends the loop with OperationCanceledException, outside the
                // per-message catch.
                _token.ThrowIfCancellationRequested();
                try
                {
                    if (message == null)
                    {
                        _logger.Debug("Skipping null message");
                        continue;
                    }

                    if (message.message_definition_id != MessageDefinitionId)
                    {
                        _logger.Debug("Invalid message for RawFileWriter with " +
                                                $"Message Definition Id {MessageDefinitionId}: " +
                                                $"{message.message_definition_id}");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(message.message_value))
                    {
                        _logger.Debug($"Skipping file storage of empty message from: {MessageDefinitionId}");
                        continue;
                    }

                    // Lines read "timestamp, definition id, value" with the timestamp as
                    // round-trip ISO 8601 UTC; unspecified-Kind timestamps are treated as local
                    // time.
                    _writer.WriteLine(message.timestamp.ToUniversalTime().ToString("o") + ", " +
                        $"{message.message_definition_id}, " + message.message_value);
                }
                catch (Exception ex)
                {
                    // One bad message is logged and skipped so the rest of the batch still gets
                    // written.
                    _logger.Error("Error writing message to file");
                    _logger.Trace(ex);
                }
            }
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose() => Dispose(true);

        /// <see cref="IDisposable.Dispose"/>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Close();
            }

            // Reset even when disposing is false so no references stay held; Close is only called
            // on the disposing path.
            _token = default(CancellationToken);

            _messageQueue = null;
            _writer = null;

            _disposed = true;
        }
    }
}
