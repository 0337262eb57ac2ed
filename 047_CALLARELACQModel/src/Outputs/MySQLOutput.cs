/*
 * Buffers observations in memory and bulk-inserts them into the MySQL message table in batches of
 * a configured size, one prepared multi-row INSERT per batch built by BulkLoadParams. Write
 * enqueues each message and, once the queue reaches the batch size, calls processBuffer.
 * processBuffer dequeues that many messages, inserts them in a transaction with retries, and puts
 * them back in the queue on failure. Failures raise throttled email and hub alerts and may be
 * reported to the QAQC service. Close flushes what remains, and Dispose saves unsent messages to a
 * JSON file that the next instance loads at construction.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.NotificationModel;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQC.WCF;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;

namespace CALLAREL.ACQModel.Outputs
{
    public class MySQLOutput : IOutput
    {
        #region Variables

        private Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Relative path, so the file lands in the process working directory; Dispose writes it,
        /// and initialize reads and deletes it.
        /// </summary>
        private string _serializedBufferFile = @".\SerializedMessageBuffer.json";
        private string _hubUrl;

        private string _dbConnStr;
        /// <summary>
        /// Number of retries after the first insert attempt, so a batch is tried at most three
        /// times.
        /// </summary>
        private int _bulkLoadRetryCount = 2;
        /// <summary>
        /// Built once in Open for the standard batch size; other sizes get their own BulkLoadParams
        /// on each call.
        /// </summary>
        private BulkLoadParams _stdBulkLoadParams;
        private ConcurrentQueue<StringObservation> _bulkLoadBuffer;

        /// <summary>
        /// Email alerts go out at most once per 30 minutes and hub alerts at most once per 5
        /// minutes; each counter holds the failures since its last alert. Starting the sent times
        /// at DateTime.MinValue makes the first failure alert at once.
        /// </summary>
        private TimeSpan _dbWriteFailEmailNotificationRate = new TimeSpan(0, 30, 0);
        private DateTime _dbWriteFailEmailNotificationSent = DateTime.MinValue;
        private int _dbWriteFailCountSinceLastEmailNotification = 0;

        private TimeSpan _dbWriteFailHubNotificationRate = new TimeSpan(0, 5, 0);
        private DateTime _dbWriteFailHubNotificationSent = DateTime.MinValue;
        private int _dbWriteFailCountSinceLastHubNotification = 0;

        // track QAQC opeartion
        private int _qaqcOperatingStatus = 1;

        #endregion Variables

        /// <summary>
        /// When set by the constructor, Open points the connection at localhost and raises the
        /// batch size.
        /// </summary>
        public bool IsLocalHost { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsLoggingOutput => true;

        public MySQLOutput()
        {
            initialize();
        }
        public MySQLOutput(bool targetLocalDB)
        {
            IsLocalHost = targetLocalDB;
            initialize();
        }

        /// <summary>
        /// Restores messages left by an earlier Dispose: the JSON queue becomes the buffer, and the
        /// file is deleted so they are not loaded twice. Without a file the buffer stays null until
        /// Open creates it.
        /// </summary>
        private void initialize()
        {
            if (File.Exists(_serializedBufferFile))
            {
                _logger.Info("The previous shutdown of MySQLOutput left unsaved messages.  Loading these unsaved messages from file for processing.");
                string bufferString = File.ReadAllText(_serializedBufferFile);
                _bulkLoadBuffer = JsonConvert.DeserializeObject<ConcurrentQueue<StringObservation>>(bufferString);
                File.Delete(_serializedBufferFile);
            }
            _hubUrl = ConfigurationManager.AppSettings["ACQ.HubBaseUrl"];
        }

        #region IOutput Members

        public void Open()
        {
            //first get all of the needed parameters for bulk loading
            int BulkLoadMessageBufferSize = int.Parse(ConfigurationManager.AppSettings["BulkLoadMessageBufferSize"]);
            // The configured value is an Entity Framework connection string; only its embedded
            // provider connection string is kept for MySqlConnection.
            string rawConnStr = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
            // Skips the 27-character marker plus the character after it, which in the Entity
            // Framework format is the opening quote; the next line drops the final character, the
            // closing quote.
            rawConnStr = rawConnStr.Substring(rawConnStr.IndexOf("provider connection string=") + 28);//the connection part of the SQL, nothing else
            rawConnStr = rawConnStr.Substring(0, rawConnStr.Length - 1);
            MySqlConnectionStringBuilder connStrBuild = new MySqlConnectionStringBuilder(rawConnStr);
            if (IsLocalHost)
            {
                connStrBuild.Server = "localhost";
                // Example: a configured size of 5 gives max(1000, 500) = 1000 rows per insert,
                // while 50 gives 5000.
                BulkLoadMessageBufferSize = Math.Max(1000, BulkLoadMessageBufferSize * 100);//bulk an insane amount into the local database
            }
            _dbConnStr = connStrBuild.ConnectionString;
            // Keeps a buffer restored from file by initialize, so those messages go out with the
            // first batches.
            if (_bulkLoadBuffer == null) _bulkLoadBuffer = new ConcurrentQueue<StringObservation>();
            _stdBulkLoadParams = new BulkLoadParams(BulkLoadMessageBufferSize);

            //open was successful
            IsOpen = true;
        }

        public void Close()
        {
            // Cleared first, so Write can no longer start a full-batch insert, though it still
            // enqueues.
            IsOpen = false;

            //do any final buffer processing - we are closing
            if (_bulkLoadBuffer.Count > 0)
            {
                int bufferCount = _bulkLoadBuffer.Count;
                _logger.Info($"Closing MySQLOutput.  Writing final {bufferCount} messages in the buffer to the database.");
                // Flushes the whole remaining buffer as one insert of a non-standard size; a
                // failing insert throws WriteToOutputException out of Close.
                processBuffer(bufferCount);
            }
        }

        public void Dispose()
        {
            // Inserts nothing. Messages still buffered, including those requeued after a failed
            // Close, are written as JSON to _serializedBufferFile for the next instance to load.
            if (_bulkLoadBuffer.Count > 0)
            {
                _logger.Warn($"Disposing of MySQLOutput with {_bulkLoadBuffer.Count} messages in the buffer.  Serializing messages to file.");
                string bufferString = JsonConvert.SerializeObject(_bulkLoadBuffer);
                using (StreamWriter sw = File.CreateText(_serializedBufferFile))
                {
                    sw.WriteLine(bufferString);
                }
            }
        }

        public void Write(StringObservation message, IConfigurable cfg)
        {
            if (message == null) return;
            if (string.IsNullOrWhiteSpace(message.Value))
            {
                _logger.Trace("Skipping db storage of empty message from: " + message.Source.Id.ToString());
            }
            else
            {
                var msgCfg = cfg.DetailedConfiguration as MessageDefinitionModel;
                // Messages whose definition has IsLogged cleared are dropped; configurations that
                // are not a MessageDefinitionModel are still stored.
                if (msgCfg != null && !msgCfg.IsLogged)
                {
                    return;
                }

                // Enqueued even while closed; the open check happens only when a full batch is
                // due, so a closed output keeps growing the buffer until then.
                _bulkLoadBuffer.Enqueue(message);//add to our buffer
                // Exactly one standard-size batch is inserted. If earlier failures requeued
                // messages, the queue can stay at or above the threshold, so the next Write tries
                // again.
                if(_bulkLoadBuffer.Count >= _stdBulkLoadParams.BulkLoadMessageBufferSize)//then it is time to process the buffer
                {
                    try
                    {
                        if (!IsOpen) throw new WriteToOutputException($"MySQLOutput is not open, unable to write message from {message.Source.Id}. " +
                                                                      $"DATA: {message.Value}. Unsaved message buffer count is " +
                                                                      $"{_bulkLoadBuffer.Count}.");
                        processBuffer(_stdBulkLoadParams.BulkLoadMessageBufferSize);
                    }
                    catch (WriteToOutputException e)
                    {
                        // Both counters count every failed batch, but each alert goes out only
                        // once its interval has passed since the previous one. Wait blocks this
                        // Write until the alert attempt finishes.
                        _dbWriteFailCountSinceLastEmailNotification++;
                        if (DateTime.Now > _dbWriteFailEmailNotificationSent.Add(_dbWriteFailEmailNotificationRate))
                        {
                            sendWriteFailEmailNotification(e).Wait();
                        }

                        _dbWriteFailCountSinceLastHubNotification++;
                        if (DateTime.Now > _dbWriteFailHubNotificationSent.Add(_dbWriteFailHubNotificationRate))
                        {
                            sendWriteFailHubNotification(e).Wait();
                        }

                        //need to rethrow so the upstream knows this failed
                        throw e;
                    }                    
                }
            }
        }

        /// <summary>
        /// Nothing to do: each message carries its definition ID, and the logging filter in Write
        /// reads the configuration passed with each message.
        /// </summary>
        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
            //MySQLOutput does not need this, or keep a copy of the configurations
        }

        public void StopLogging()
        {
            if(IsLoggingOutput) Close();
        }

        #endregion IOutput Members

        #region Private Helpers

        /// <summary>
        /// Reuses the cached SQL when the count equals the standard batch size. Any other count
        /// builds SQL for that many rows; for example, 37 messages flushed on Close with a standard
        /// size of 100 get SQL for 37 rows. Either way a new command is created, given three
        /// parameters per row and prepared on this connection.
        /// </summary>
        private MySqlCommand getBulkLoadPreparedStatement(MySqlConnection conn, int messageCount)
        {
            BulkLoadParams bulkLoadParams = null;
            if (messageCount == _stdBulkLoadParams.BulkLoadMessageBufferSize)
            {
                bulkLoadParams = _stdBulkLoadParams;//already setup and have parameters
            }
            else//we don't have it set up, just get this one
            {
                _logger.Info($"Getting a prepared MySqlCommand for a non-standard message buffer size " +
                             $"({messageCount} instead of the standard {_stdBulkLoadParams.BulkLoadMessageBufferSize}).");
                bulkLoadParams = new BulkLoadParams(messageCount);//make a prepared command that fits our request
            }

            var bulkLoadCommand = conn.CreateCommand();
            bulkLoadCommand.CommandText = bulkLoadParams.InsertSql;
            addParameters(bulkLoadCommand, messageCount);
            bulkLoadCommand.Prepare();
            return bulkLoadCommand;
        }

        private void addParameters(MySqlCommand bulkLoadCommand, int messageCount)
        {
            for (int i = 0; i < messageCount; i++)
            {
                // Names match the SQL from BulkLoadParams: row i uses @message{i}, @timestamp{i}
                // and @message_definition_id{i}; the 36-character ID column fits a GUID in string
                // form.
                bulkLoadCommand.Parameters.Add( new MySqlParameter("@message"+i.ToString(), MySqlDbType.VarChar, 4096));
                bulkLoadCommand.Parameters.Add( new MySqlParameter("@timestamp"+i.ToString(), MySqlDbType.DateTime));
                bulkLoadCommand.Parameters.Add( new MySqlParameter("@message_definition_id"+i.ToString(), MySqlDbType.VarChar, 36));
            }
        }

        /// <summary>
        /// Inserts exactly messageCount messages from the head of the queue in one transaction,
        /// retrying after MySQL errors. On failure it throws WriteToOutputException after putting
        /// the dequeued messages back at the tail of the queue, behind any messages enqueued
        /// meanwhile.
        /// </summary>
        private void processBuffer(int messageCount)
        {
            //get the messages we are going to write and setup our return argument
            StringObservation[] bufferMessages = new StringObservation[messageCount];
            StringObservationWCF[] wcfBufferMessages = new StringObservationWCF[messageCount];
            int rowsEffected = 0;

            using (MySqlConnection conn = new MySqlConnection(_dbConnStr))//create and automatically dispose of the connection
            {
                try
                {
                    // A connection failure throws before anything is dequeued, so the buffer is
                    // untouched.
                    conn.Open();
                }
                catch (MySqlException e)
                {
                    //nothing has been dequeued yet, so there is nothing to requeue
                    throw new WriteToOutputException($"Error connecting to the database.  Unsaved message buffer count is {_bulkLoadBuffer.Count}.  " +
                                                     $"See inner exception for details.", e);
                }
                using (MySqlCommand cmd = getBulkLoadPreparedStatement(conn, messageCount))//create and automatically dispose of the command
                {
                    for (int i = 0; i < messageCount; i++)
                    {
                        StringObservation msg;
                        // Messages already dequeued in this loop are requeued before this
                        // throws.
                        if(!_bulkLoadBuffer.TryDequeue(out msg))
                        {
                            // If the queue runs short, for example because another thread drained
                            // it, the i messages taken so far go back to the tail before the
                            // throw.
                            for (int j = 0; j < i; j++) _bulkLoadBuffer.Enqueue(bufferMessages[j]);
                            throw new WriteToOutputException("Queue is empty, cannot dequeue observation.");
                        }
                        // Bound per row; bufferMessages keeps each dequeued observation so the
                        // batch can be requeued if the insert fails.
                        cmd.Parameters["@message" + i.ToString()].Value = msg.AsValueString;
                        cmd.Parameters["@timestamp" + i.ToString()].Value = msg.Timestamp;
                        cmd.Parameters["@message_definition_id" + i.ToString()].Value = msg.Source.Id;
                        wcfBufferMessages[i] = new StringObservationWCF
                        {
                            Timestamp = msg.Timestamp,
                            Id = msg.Source.Id,
                            Value = msg.AsValueString
                        };
                        bufferMessages[i] = msg;
                    }

                    //begin a transaction
                    using (MySqlTransaction dbTransaction = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        // The command was prepared outside the transaction, so it is attached here
                        // before it runs.
                        cmd.Transaction = dbTransaction;
                        try
                        {
                            bool repeat = true;
                            int retryCount = 0;
                            do//we may repeat this process if we get a deadlock
                            {
                                try
                                {
                                    // ExecuteNonQuery returns the number of inserted rows, which
                                    // is compared with messageCount once the transaction block
                                    // ends.
                                    rowsEffected = cmd.ExecuteNonQuery();
                                    dbTransaction.Commit();
                                    repeat = false;
                                }
                                catch (MySqlException e)
                                {
                                    // With _bulkLoadRetryCount at 2, the first two MySQL errors
                                    // loop back for another attempt, and the third requeues the
                                    // batch and throws, matching the attempt count in the message.
                                    if(retryCount < _bulkLoadRetryCount)
                                    {
                                        repeat = true;
                                        retryCount++;
                                    }
                                    else
                                    {
                                        //requeue the failed messages so they are written later
                                        for (int i = 0; i < messageCount; i++)
                                        {
                                            _bulkLoadBuffer.Enqueue(bufferMessages[i]);
                                        }

                                        //Log fail with QAQC
                                        if (_qaqcOperatingStatus > 0)
                                        {
                                            // Runs only while _qaqcOperatingStatus is above zero;
                                            // a failed call sets it to 0, which stops QAQC reports
                                            // until UpdateQAQCOperationStatus raises it again.
                                            using (var qaqXClient = new QAQCCommandClient())
                                            {
                                                try
                                                {
                                                    // WCF serializes only a plain System.Exception here (an unknown exception type
                                                    // fails the call), so the inner error goes as its message.
                                                    bool result = qaqXClient.ACQErrorUpdate(e.Message, new Exception(e.InnerException?.Message ?? e.Message));
                                                    qaqXClient.Close();
                                                }
                                                catch (Exception qaqEx)
                                                {
                                                    _qaqcOperatingStatus = 0;
                                                    _logger.Error(qaqEx, "Failed attempt to send messages from ACQ to QAQC via WCF.");

                                                    //clean up connection
                                                    try
                                                    {
                                                        // A faulted WCF channel is aborted, since Close on
                                                        // it throws; any other state is closed normally.
                                                        if (qaqXClient.State == CommunicationState.Faulted)
                                                        {
                                                            qaqXClient.Abort();
                                                        }
                                                        else
                                                        {
                                                            qaqXClient.Close();
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        _logger.Error("Failed attempt to close WCF connection to QAQC.");
                                                    }
                                                }
                                            }
                                        }

                                        //send out an error
                                        throw new WriteToOutputException(
                                            $"Error encountered writing messages to the database.  The insert was attempted {_bulkLoadRetryCount + 1} times.  " +
                                            $"Failed messages have been reinserted into the queue.  Unsaved message buffer count is {_bulkLoadBuffer.Count}.  " +
                                            $"See inner exception for details.", e);
                                    }
                                }
                            } while (repeat);//this will probably always run only once
                        }
                        catch (WriteToOutputException)
                        {
                            // Rethrows the errors built above unchanged, so the general catch
                            // below does not wrap them again or requeue the batch a second time.
                            throw;
                        }
                        catch(Exception e)
                        {
                            //requeue the failed messages so they are written later
                            for (int i = 0; i < messageCount; i++)
                            {
                                // Any non-MySQL exception from the insert or commit also puts the
                                // whole batch back in the queue.
                                _bulkLoadBuffer.Enqueue(bufferMessages[i]);
                            }

                            //send out an error
                            throw new WriteToOutputException(
                                $"Error encountered writing messages to the database.  Failed messages have been reinserted into the queue.  Unsaved message buffer count is {_bulkLoadBuffer.Count}.  " +
                                $"See inner exception for details.", e);
                        }
                    }

                    //if we get this far, check that all of the messages were written
                    if (rowsEffected < messageCount) throw new WriteToOutputException("Messages were not written to the database.  Unsaved message buffer count is " +
                                                                                      $"{_bulkLoadBuffer.Count}.");
                }
            }
        }

        /// <summary>
        /// Connects to the data dissemination hub and asks it to email the alert with the failure
        /// count and message. The continuation returns an inner task, and Unwrap makes the await
        /// finish only after the send does. A failed connection is only logged, and the sent time
        /// and counter are still reset, so the next email waits a full interval.
        /// </summary>
        private async Task sendWriteFailEmailNotification(WriteToOutputException ex)
        {
            var subject = "CALLAREL Message Write Failure Alert";
            var body = $"Message write to database has failed.  There have been {_dbWriteFailCountSinceLastEmailNotification} " +
                       $"write failures since the last notification.{Environment.NewLine}{Environment.NewLine}" +
                       $"Error Message:  {ex.Message}";

            using (var provider = new DataDisseminationProvider("ACQ.MySQLOutput", _hubUrl, "DataDisseminationHub"))
            {
                await provider
                    .Connect()
                    .ContinueWith(async (task) =>
                    {
                        if(task.IsFaulted)
                        {
                            _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                        }
                        else
                        {
                            _logger.Trace("Connected to Data Dissemination Hub and sending database write failure alert email.");
                            await provider.SendEmailToShip(subject, body);
                        }
                    }).Unwrap();
            }
            _dbWriteFailEmailNotificationSent = DateTime.Now;
            _dbWriteFailCountSinceLastEmailNotification = 0;
        }

        /// <summary>
        /// Follows the email alert's pattern but posts a popup through the notification hub; errors
        /// from the send itself are also caught and logged.
        /// </summary>
        private async Task sendWriteFailHubNotification(WriteToOutputException ex)
        {
            var title = "CALLAREL Message Write Failure Alert";
            var message = $"Message write to database has failed.  There have been {_dbWriteFailCountSinceLastHubNotification} " +
                          $"write failures since the last notification.{Environment.NewLine}{Environment.NewLine}" +
                          $"Error Message:  {ex.Message}";

            using (var provider = new NotificationProvider("ACQ.MySQLOutput", _hubUrl, "NotificationHub"))
            {
                await provider
                    .Connect()
                    .ContinueWith(async (task) =>
                    {
                        if (task.IsFaulted)
                        {
                            _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Notification Hub.");
                        }
                        else
                        {
                            _logger.Trace("Connected to Notification Hub and sending database write failure notification.");
                            try
                            {
                                await provider.SendNewNotificationAsync(title, message, NotificationDisplayStyle.POPUPBOX);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, "There was an error sending the database write failure notification to the Notification Hub.");
                            }
                        }
                    }).Unwrap();
            }
            _dbWriteFailHubNotificationSent = DateTime.Now;
            _dbWriteFailCountSinceLastHubNotification = 0;
        }
        #endregion Private Helpers

        // update the operation status
        public void UpdateQAQCOperationStatus(int operation)
        {
            // Set by the caller to turn QAQC error reporting from processBuffer on (above zero) or
            // off.
            _qaqcOperatingStatus = operation;
        }
    }

    /// <summary>
    /// Holds a batch size together with the multi-row INSERT text for that many rows.
    /// </summary>
    internal class BulkLoadParams
    {
        internal BulkLoadParams(int messageCount)
        {
            BulkLoadMessageBufferSize = messageCount;
            InsertSql = getBulkLoadSql(messageCount);
        }

        internal int BulkLoadMessageBufferSize { get; private set; }
        internal string InsertSql { get; private set; }

        private string getBulkLoadSql(int messageCount)
        {
            // Example for 2 rows: the values part becomes
            // (@message0,@timestamp0,@message_definition_id0),(@message1,@timestamp1,@message_definition_id1);
            // because the comma after the last group is replaced with a semicolon.
            StringBuilder sb = new StringBuilder("INSERT INTO message(message_value, `timestamp`, message_definition_id) VALUES ");
            for (int i = 0; i < messageCount; i++)
            {
                sb.AppendFormat("(@message{0},@timestamp{0},@message_definition_id{0}),", i);//Note the '0' is a place holder so C# knows to insert i as a string
                if (i == messageCount - 1)
                {
                    sb.Replace(',', ';', sb.Length - 1, 1);
                }
            }
            return sb.ToString();
        }
    }
}
