/*
 * Queues quality observations and writes them in batches to the quality_log table of a MySQL
 * database, with one multi-row INSERT per batch. Open reads the batch size and connection string
 * from the application configuration and must run before Write, which throws while the output is
 * closed. Write enqueues each accepted observation and flushes the whole queue once it reaches the
 * batch size; Close flushes whatever remains. processBuffer dequeues the messages into a prepared
 * statement built from QualityBulkLoadParams and runs it in a transaction, putting them back on
 * the queue if the insert fails.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using NLog;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.QAQCManagerModel.Outputs
{
    public class QualitySQLOutput : IOutput
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private string _dbConnStr;

        private QualityBulkLoadParams _stdBulkLoadParams;

        private ConcurrentQueue<QualityMessageObservation> _bulkLoadBuffer;

        public bool IsOpen { get; private set; }

        public bool IsLoggingOutput => false;

        public void Open()
        {
            // Int32.Parse throws if the BulkLoadMessageBufferSize setting is missing or not a
            // number.
            var bulkLoadMessageBufferSize = Int32.Parse(ConfigurationManager.AppSettings["BulkLoadMessageBufferSize"]);
            var mysqlConnStr = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
            // The marker "provider connection string=" is 27 characters, so adding 28 also skips
            // the character after it, such as an opening quote. The next line drops the last
            // character, such as the closing quote, leaving the inner MySQL connection string.
            mysqlConnStr =
                mysqlConnStr.Substring(mysqlConnStr.IndexOf("provider connection string=", StringComparison.Ordinal) +
                                       28);
            mysqlConnStr = mysqlConnStr.Substring(0, mysqlConnStr.Length - 1);
            // MySqlConnectionStringBuilder throws on a malformed string, so a bad setting fails
            // here in Open rather than at the first flush.
            var cs2 = new MySqlConnectionStringBuilder(mysqlConnStr);

            _dbConnStr = cs2.ConnectionString;
          
            // Logging starts enabled, so message_value gets the trigger message until StopLogging
            // is called.
            IsLogging = true;
            _bulkLoadBuffer = new ConcurrentQueue<QualityMessageObservation>();
            _stdBulkLoadParams = new QualityBulkLoadParams(bulkLoadMessageBufferSize);

            IsOpen = true;
        }

        public void Close()
        {
            // The output is marked closed before the flush, so a Write that arrives during the
            // flush throws instead of queueing.
            IsOpen = false;

            // Flush the standard bulk load buffer
            if (_bulkLoadBuffer.Count > 0)
            {
                // The flush size is this count, which can differ from the batch size and then
                // makes getBulkLoadPreparedStatement build one-off SQL.
                var messageCountFromQueue = _bulkLoadBuffer.Count;
                processBuffer(messageCountFromQueue);
            }
        }

        public void Dispose()
        {
            // Do nothing here
        }

        public void Write(StringObservation message, IConfigurable cfg)
        {
            if (message == null) return;

            // Empty or whitespace values are dropped with only a trace entry, before the open
            // check, so they are discarded even while the output is closed.
            if (string.IsNullOrWhiteSpace(message.Value))
            {
                _logger.Trace($"Skipping db storage of empty message from: {message.Source.Id.ToString()}");
                return;
            }

            if (!IsOpen)
                throw new WriteToOutputException(
                    $"QualitySQLOutput is not open, unable to write message from {message.Source.Id}.  DATA: {message.Value}");

            // Messages whose definition is set as not logged are dropped silently; any other
            // configuration type passes through.
            if (cfg.DetailedConfiguration is MessageDefinitionModel model && !model.IsLogged) return;


            // The cast throws for any StringObservation that is not a QualityMessageObservation.
            _bulkLoadBuffer.Enqueue((QualityMessageObservation)message);

            // Save via bulk load every _bulkLoadMessageBufferSize calls to Write
            if (_bulkLoadBuffer.Count >= _stdBulkLoadParams.BulkLoadMessageBufferSize)
                processBuffer(_bulkLoadBuffer.Count);
        }

        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
        }

        public void StopLogging()
        {
            // After this, flushes store an empty string in message_value instead of the trigger
            // message. The output stays open, since IsLoggingOutput is false.
            IsLogging = false;
            if (IsLoggingOutput) Close();
        }

        public bool IsLogging { get; set; }

        #region DbRelated

        /// <summary>
        /// Reuses the cached SQL when the count equals the batch size and builds new SQL otherwise.
        /// Either way it creates a new command with seven parameters per message and prepares it on
        /// the open connection.
        /// </summary>
        private MySqlCommand getBulkLoadPreparedStatement(MySqlConnection conn, int messageCount)
        {
            QualityBulkLoadParams bulkLoadParams = null;
            if (messageCount == _stdBulkLoadParams.BulkLoadMessageBufferSize)
            {
                bulkLoadParams = _stdBulkLoadParams;
            }
            else
            {
                _logger.Info(
                    $@"Getting a prepared MySqlCommand for a non-standard message buffer size ({
                            messageCount
                        } instead of the standard {_stdBulkLoadParams.BulkLoadMessageBufferSize}).");
                bulkLoadParams = new QualityBulkLoadParams(messageCount);
            }

            var bulkLoadCommand = conn.CreateCommand();

            bulkLoadCommand.CommandText = bulkLoadParams.InsertSql;

            addParameters(bulkLoadCommand, messageCount);

            bulkLoadCommand.Prepare();

            return bulkLoadCommand;
        }

        private void addParameters(MySqlCommand bulkLoadCommand, int messageCount)
        {
            for (var n = 0; n < messageCount; n++)
            {
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@quality_function_id" + n.ToString(),
                    MySqlDbType.Int16));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@quality_definition_id" + n.ToString(),
                    MySqlDbType.VarChar, 36));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@log_value" + n.ToString(), MySqlDbType.VarChar,
                    4096));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@timestamp" + n.ToString(), MySqlDbType.DateTime));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@quality_severity_id" + n.ToString(),
                    MySqlDbType.Int16));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@message_id" + n.ToString(), MySqlDbType.UInt64));
                bulkLoadCommand.Parameters.Add(new MySqlParameter("@message_value" + n.ToString(), MySqlDbType.VarChar,
                    4096));
            }
        }


        private void processBuffer(int messageCount)
        {
            var msgsFromQueue = new QualityMessageObservation[messageCount];
            var written = 0;

            // Dequeue and load parameters MessageObservations from the buffer onto  
            using (var conn = new MySqlConnection(_dbConnStr))
            {
                conn.Open();
                using (var bulkLoadCommand = getBulkLoadPreparedStatement(conn, messageCount))
                {
                    // Throws if another writer drained the queue since the count was taken;
                    // messages already dequeued in this loop are put back on the queue first.
                    for (var n = 0; n < messageCount; n++)
                    {
                        if (!_bulkLoadBuffer.TryDequeue(out var msg))
                        {
                            for (var i = 0; i < n; i++)
                                _bulkLoadBuffer.Enqueue(msgsFromQueue[i]);
                            throw new WriteToOutputException("Queue is empty, cannot dequeue observation.");
                        }
                        var msgInt = (int)msg.MessageId;
                        bulkLoadCommand.Parameters["@quality_function_id" + n].Value = msg.FunctionId;
                        bulkLoadCommand.Parameters["@timestamp" + n].Value = msg.Timestamp;
                        bulkLoadCommand.Parameters["@quality_definition_id" + n].Value = msg.Source.Id;
                        bulkLoadCommand.Parameters["@log_value" + n].Value = msg.AsValueString;
                        bulkLoadCommand.Parameters["@quality_severity_id" + n].Value = msg.Severity;
                        bulkLoadCommand.Parameters["@message_id" + n].Value = msgInt;
                        bulkLoadCommand.Parameters["@message_value" + n].Value =
                            IsLogging ? msg.TriggerMessage : string.Empty;
                        // Dequeued messages are kept in order so they can be requeued if the
                        // insert fails.
                        msgsFromQueue[n] = msg;
                    }

                    try
                    {
                        // pass a transaction with the command
                        using (var transaction =
                            conn.BeginTransaction(IsolationLevel.ReadCommitted, string.Empty))
                        {
                            bulkLoadCommand.Transaction = transaction;
                            written = bulkLoadCommand.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // The whole batch goes back to the end of the queue, behind anything
                        // queued meanwhile, so a later flush writes it.
                        for (var n = 0; n < messageCount; n++)
                            _bulkLoadBuffer.Enqueue(msgsFromQueue[n]);
                        throw new WriteToOutputException(
                            $"An exception was encountered writing QAQC log messages to the database.  Unsaved message buffer count is {_bulkLoadBuffer.Count}.  See inner exception for details.",
                            e);
                    }
                }
            }

            // ExecuteNonQuery returns the affected row count. With a batch of 100, any result
            // below 100 throws here, after the commit.
            if (written < messageCount)
                throw new WriteToOutputException("The messages were not written to the database.");
        }

        #endregion
    }


    // Helper class for bulk loading via mysql insert statement (dynamically contructs a maximum insert string
    // for mysql that allows inserting a number of rows up to _bulkLoadMessageBufferSize at one time)
    internal class QualityBulkLoadParams
    {
        /// <summary>
        /// Fixes the row count and its SQL at construction. QualitySQLOutput keeps one instance for
        /// the standard batch size and makes new ones for other counts.
        /// </summary>
        internal QualityBulkLoadParams(int messageCount)
        {
            BulkLoadMessageBufferSize = messageCount;
            InsertSql = getBulkLoadSql(messageCount);
        }

        internal int BulkLoadMessageBufferSize { get; }

        internal string InsertSql { get; }

        private string getBulkLoadSql(int messageCount)
        {
            var sb = new StringBuilder(
                @"INSERT INTO quality_log(quality_function_id, quality_definition_id, log_value, `timestamp`, quality_severity_id, message_id, message_value ) VALUES ");
            for (var n = 0; n < messageCount; n++)
            {
                sb.AppendFormat(
                    @"(@quality_function_id{0},@quality_definition_id{0},@log_value{0},@timestamp{0},@quality_severity_id{0},@message_id{0},@message_value{0}),",
                    n);
                if (n == (messageCount - 1))
                {
                    sb.Replace(',', ';', sb.Length - 1, 1);
                }
            }

            return sb.ToString();
        }
    }
}
