/*
 * Batches observations in a concurrent queue and sends them in bulk to a QAQC WCF service. Write
 * and WriteUnknownData enqueue observations. Once the queue reaches the BulkLoadMessageBufferSize
 * setting read in Open, they start processBuffer, which dequeues a batch, converts it to
 * StringObservationWCF items and sends it through NotifyQaqcAsync; the batch is put back when the
 * send fails or is skipped. Close flushes what remains, and Dispose saves anything still queued to
 * a JSON file that the constructor reloads on the next start. Open must run before any write,
 * because it reads the batch size and creates the queue when none was restored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQC.WCF;
using CALLAREL.ACQModel.Messages;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.ACQModel.Outputs
{
    public class QAQCOutput : IOutput
    {
        private NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays 0 until Open reads it from configuration.
        /// </summary>
        private int _bulkLoadMessageBufferSize;
        /// <summary>
        /// Null until Initialize restores a saved queue or Open creates an empty one.
        /// </summary>
        private ConcurrentQueue<StringObservation> _bulkLoadBuffer;
        /// <summary>
        /// A relative path, so it is resolved against the process's current working directory.
        /// </summary>
        private string _serializedBufferFile = ".\\QAQCSerializedMessageBuffer.json";

        private IReferenceRepository _referenceRepository;
        /// <summary>
        /// A value of 0 or less makes processBuffer drop batches instead of sending them. It is set
        /// to 0 whenever a send throws, and changed otherwise only through
        /// UpdateQAQCOperationStatus.
        /// </summary>
        private int _qaqcOperatingStatus = 1;

        public bool IsLocalHost { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsLoggingOutput { get { return false; } }
        public bool IsQAQCPaused { get; set; } = false;


        public QAQCOutput(IReferenceRepository reference)
        {
            _referenceRepository = reference;

            // Restoring happens in the constructor, so a queue saved by an earlier Dispose is in
            // place before Open runs.
            Initialize();
        }
        private void Initialize()
        {
            // check for saved unprocessed data
            if (File.Exists(_serializedBufferFile))
            {
                _logger.Info("The previous shutdown of QAQCOutput left unsaved messages.  Loading these unsaved messages from file for processing.");

                // The whole file is read and then deleted. From then on the restored messages
                // exist only in memory until they are sent, or saved again by Dispose.
                string contents = File.ReadAllText(_serializedBufferFile);
                _bulkLoadBuffer = JsonConvert.DeserializeObject<ConcurrentQueue<StringObservation>>(contents);

                File.Delete(_serializedBufferFile);
            }
        }
        public void Open()
        {
            // int.Parse throws if the setting is missing or not a number, so Open fails before
            // IsOpen is set.
            _bulkLoadMessageBufferSize = int.Parse(ConfigurationManager.AppSettings["BulkLoadMessageBufferSize"]);
            // A restored queue is kept, and its messages go out with the first batch that fills.
            if (_bulkLoadBuffer == null) _bulkLoadBuffer = new ConcurrentQueue<StringObservation>();
            IsOpen = true;
        }
        public void Close()
        {
            IsOpen = false;

            if (_bulkLoadBuffer.Count > 0)
            {
                var messageCount = _bulkLoadBuffer.Count;
                _logger.Info($"Closing QAQCOutput.  Writing final {messageCount} messages in the buffer to the database.");
                // Close waits for the final batch, so readings that fail to send are back in the
                // buffer for Dispose.
                Task.Run(() => processBuffer(messageCount)).GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            // Runs whether or not Close was called; readings from a failed final batch are back in
            // the buffer and are saved.
            if (_bulkLoadBuffer.Count > 0)
            {
                _logger.Warn($"Disposing of QAQCOutput with {_bulkLoadBuffer.Count} messages in the buffer.  Serializing messages to file.");

                // save unprocessed data
                string contents = JsonConvert.SerializeObject(_bulkLoadBuffer);
                // File.CreateText overwrites any file already at this path.
                using (StreamWriter sw = File.CreateText(_serializedBufferFile))
                {
                    sw.WriteLine(contents);
                }
            }
        }

        /// <summary>
        /// Writes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="cfg">The CFG.</param>
        /// <exception cref="WriteToOutputException"></exception>
        public void Write(StringObservation message, IConfigurable cfg)
        {
            // IsOpen is not checked, so messages are still queued after Close, and Dispose then
            // saves them.
            if (message == null) return;
            _bulkLoadBuffer.Enqueue(message);

            // For example, with BulkLoadMessageBufferSize 500, the 500th queued message starts a
            // batch of 500, or more if other threads enqueued in the meantime.
            if (_bulkLoadBuffer.Count >= _bulkLoadMessageBufferSize)
            {
                // The returned task is not awaited. Write returns once processBuffer reaches its
                // first pending await, and the send completes in the background.
                processBuffer(_bulkLoadBuffer.Count);
            }
        }

        public void WriteUnknownData(BaseSensorInterface bsi, DateTime? timestamp, string unknownData)
        {
            _logger.Debug("Undefined data read, sending it to QAQC service for processing");

            // Data without a timestamp is dropped, and only the debug line above records it.
            if (timestamp.HasValue)
            {
                var messages = new List<StringObservation>();
                //find NMEA183Message type
                var nmeaMsg = bsi.Messages.Where(m => m.Value is NMEA183Message).ToList();
                // Joins every configured sentence label start character into one string, used as a
                // regex character class.
                var allLabelStartChars = new string(_referenceRepository.Reference.SentenceLabelStartChars.SelectMany(x => x.ToCharArray()).ToArray());
                // The lookbehind splits just after each start character, so that character ends
                // one piece. With start character '$', "a$b$c" becomes "a$", "b$" and "c".
                var splitter = "(?<=[" + allLabelStartChars + "])";
                string[] parsedMessages = Regex.Split(unknownData, splitter);
                //loop through parsed messages and split them, then create String messages and push them into processing queue
                foreach (var msg in parsedMessages)
                {
                    // Empty pieces, such as the one produced after a start character at the very
                    // end, are skipped.
                    if (msg != string.Empty)
                    {
                        // The score is the number of distinct characters shared by a sentence
                        // label and the piece; "GGA" against "GPGGA" gives 2 (G and A). Because
                        // the best score starts at 0 and ties use >=, the last message with the
                        // top score wins, and a source is chosen even when nothing matches.
                        int? bestMatch = 0;
                        SourceId mySource = null;
                        foreach(var msgInterface in nmeaMsg)
                        {
                            // A null SentenceLabel gives a null score, and a null never compares
                            // as >= 0, so that message is passed over.
                            var allMatches = (msgInterface.Value as NMEA183Message)?.SentenceLabel?.Intersect(msg)?.Where(m => m.ToString() != string.Empty).ToList()?.Count;
                            if(allMatches >= bestMatch)
                            {
                                bestMatch = allMatches;
                                mySource = (msgInterface.Value as NMEA183Message)?.MsgSourceID;
                            }
                        }
                        // Pieces are enqueued only when some NMEA183 message supplied a source. If
                        // the interface has none, every piece is dropped.
                        if(mySource != null)
                        {
                            var messageToSend = new StringObservation(mySource, timestamp.Value, msg);
                            _bulkLoadBuffer.Enqueue(messageToSend);
                        }
                    }
                }
                // Uses the same batch threshold as Write, checked once after all pieces are
                // queued.
                if (_bulkLoadBuffer.Count >= _bulkLoadMessageBufferSize)
                {
                    processBuffer(_bulkLoadBuffer.Count);
                }
            }
        }


        public void RefreshFromConfig(PublishedConfigurationArgs e)
        { 
        }

        public void StopLogging()
        {
            if (IsLoggingOutput) Close();
        }

        #region QAQC - WCF calls


        /// <summary>
        /// Closing can throw on a broken channel, so any failure falls back to Abort.
        /// </summary>
        private static void SafeClose(ICommunicationObject client)
        {
            try
            {
                if (client.State == CommunicationState.Faulted)
                {
                    client.Abort();
                }
                else
                {
                    client.Close();
                }
            }
            catch
            {
                client.Abort();
            }
        }

        /// <summary>
        /// Returns the service's own result, or false when the call is skipped or throws.
        /// </summary>
        public async Task<bool> NotifyQaqcAsync(StringObservationWCF[] wcfMessages)
        {
            // --- Thread pool sanity ---
            int availableWorkers, availableIO;
            ThreadPool.GetAvailableThreads(out availableWorkers, out availableIO);
            int maxWorkers, maxIO;
            ThreadPool.GetMaxThreads(out maxWorkers, out maxIO);
            // Skips the call, returning false, when fewer than 100 worker threads, or fewer than
            // 10% of the maximum, are free. For example, a maximum of 2000 needs at least 200
            // free. The batch is then put back in the buffer.
            if (availableWorkers < 100 || availableWorkers < maxWorkers * 0.10)
            {
                _logger.Error("THREAD POOL NEARLY EXHAUSTED — SKIPPING QAQC CALL");
                _logger.Error($"ThreadPool pressure — worker:{availableWorkers}/{maxWorkers}");
                return false;
            }
            // --- End thread pool sanity ---

            QAQCCommandClient client = null;

            try
            {
                client = new QAQCCommandClient();
                bool qaqcSuccess = await client.ACQOutputUpdateAsync(wcfMessages);
                return qaqcSuccess;
            }
            catch (TimeoutException ex)
            {
                // Setting the status to 0 makes processBuffer discard later batches until
                // UpdateQAQCOperationStatus sets a positive value again.
                _qaqcOperatingStatus = 0;
                _logger.Error(ex, "Timeout sending messages from ACQ to QAQC via WCF.");
                return false;

            }
            catch (CommunicationException ex)
            {
                _qaqcOperatingStatus = 0;
                _logger.Error(ex, "Communication failure sending messages from ACQ to QAQC via WCF.");
                return false;
            }
            catch (Exception ex)
            {
                _qaqcOperatingStatus = 0;
                _logger.Error(ex, "Failed attempt to send messages from ACQ to QAQC via WCF.");
                return false;
            }
            finally
            {
                // A faulted client is aborted at once. Otherwise the close runs on a separate
                // long-running task, so this method does not wait for it.
                if (client != null)
                {
                    if (client.State == CommunicationState.Faulted)
                    {
                        client.Abort();
                    }
                    else
                    {
                        Task.Factory.StartNew(
                            () => SafeClose(client),
                            TaskCreationOptions.LongRunning
                        );
                    }
                }
            }
        }
        #endregion

        private async Task processBuffer(int messageCount)
        {
            // Assumes at least messageCount items are queued; a concurrent flush can take them
            // first, and then the loop puts back what it took and throws.
            StringObservation[] rollbackMessages = new StringObservation[messageCount];
            var wcfMessages = new StringObservationWCF[messageCount];

            for (int i = 0; i < messageCount; i++)
            {
                if (!_bulkLoadBuffer.TryDequeue(out StringObservation messageToQaqc))
                {
                    for (int j = 0; j < i; j++) _bulkLoadBuffer.Enqueue(rollbackMessages[j]);
                    throw new WriteToOutputException(
                        $"Queue is empty, cannot dequeue observation.");
                }

                // Each observation is mapped to the WCF contract using its source id, timestamp
                // and value string.
                wcfMessages[i] = new StringObservationWCF
                {
                    Timestamp = messageToQaqc.Timestamp,
                    Id = messageToQaqc.Source.Id,
                    Value = messageToQaqc.AsValueString
                };

                rollbackMessages[i] = messageToQaqc;
                messageToQaqc = null; // clear reference
            }

            // While the status is 0 or less, the dequeued batch is thrown away and not sent; a send
            // that fails or is skipped puts the batch back in the buffer.
            if (_qaqcOperatingStatus > 0 && !await NotifyQaqcAsync(wcfMessages))
            {
                foreach (var rollbackMessage in rollbackMessages) _bulkLoadBuffer.Enqueue(rollbackMessage);
            }
        }

        /// <summary>
        /// Any positive value resumes sending. A value of 0 or below makes processBuffer discard
        /// batches.
        /// </summary>
        public void UpdateQAQCOperationStatus(int operation)
        {
            _qaqcOperatingStatus = operation;
        }
    }
}
