using MySql.Data.MySqlClient;
using CALLAREL.AutoDetectModel;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System;
using System.Linq;
using NLog;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity;
using CALLAREL.ConfigZip;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.ElroDor.Repositories_EF
{
    /// <summary>
    /// Implements the detected-message repository on two paths. Most reads, updates and deletes
    /// open a short-lived callarelEntities context per call. The bulk insert instead builds one
    /// parameterised MySQL statement and runs it through MySqlHelper with _mySqlConnString. Most
    /// public methods log and swallow exceptions, then return an empty list, null or nothing.
    /// AddDetectedMessages and AddFromACQ instead let insert errors reach the caller.
    /// </summary>
    public class DetectedMessageRepository : IDetectedMessageRepository
    {
        #region Fields

        /// <summary>
        /// Supplies the reference data used to find sentence labels in ACQ messages. It also holds
        /// the current device configuration, used to match stored sensor_interface_id values back
        /// to COM interface models.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configRepository;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read only by the raw insert in insertDetectedMessages; every other method reaches the
        /// database through callarelEntities instead.
        /// </summary>
        private readonly string _mySqlConnString;

        #endregion


        #region Constructors

        /// <summary>
        /// The plain "callarel" connection string takes precedence. Otherwise the provider part is
        /// pulled out of the Entity Framework "callarelEntities" string. If neither is configured,
        /// _mySqlConnString stays null and only the raw insert path depends on it.
        /// </summary>
        public DetectedMessageRepository(IDeviceConfigurationRepository configRepository)
        {
            _configRepository = configRepository;

            if (ConfigurationManager.ConnectionStrings["callarel"] != null)
            {
                _mySqlConnString = ConfigurationManager.ConnectionStrings["callarel"].ConnectionString;
            }
            else if (ConfigurationManager.ConnectionStrings["callarelEntities"] != null)
            {
                // An Entity Framework connection string wraps metadata and a provider name around
                // an ordinary ADO.NET string. ProviderConnectionString extracts that inner part,
                // which is the form MySqlHelper takes.
                EntityConnectionStringBuilder entityConnectionStringBuilder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString);
                _mySqlConnString = entityConnectionStringBuilder.ProviderConnectionString;
            }
        }

        #endregion


        #region PUBLIC METHODS

        /// <summary>
        /// The excludeIgnored flag and the current UTC time are handed to get_detected_messages
        /// unchanged. If an exception occurs, the list is returned as filled so far, so a failure
        /// partway through the rows yields a partial list rather than an error.
        /// </summary>
        public List<DetectedMessage> GetDetectedMessages(bool excludeIgnored)
        {
            // Taken once so that every row in this call is mapped against the same dictionaries
            // for parities, stop bits, flow controls and sentence labels.
            var reference = ReferenceModel.Instance;
            List<DetectedMessage> detectedMessages = new List<DetectedMessage>();

            try
            {
                if (excludeIgnored)
                    _logger.Info("Getting detected messages that are not being ignored.");
                else
                    _logger.Info("Getting all detected messages.");

                using (var context = new callarelEntities())
                {
                    var detectedMsgs = context.get_detected_messages(excludeIgnored, DateTime.UtcNow);

                    foreach (detected_message detectedMsg in detectedMsgs)
                    {
                        detectedMessages.Add(getDetectedMessageFromEntity(detectedMsg, reference));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting detected messages.");
            }

            return detectedMessages;
        }

        /// <summary>
        /// Uses the same mapping and error handling as GetDetectedMessages, but the rows come from
        /// get_ignored_detected_messages with the current UTC time.
        /// </summary>
        public List<DetectedMessage> GetIgnoredDetectedMessages()
        {
            _logger.Info("Getting detected messages that are being ignored.");
            var reference = ReferenceModel.Instance;
            List<DetectedMessage> detectedMessages = new List<DetectedMessage>();

            try
            {
                using (var context = new callarelEntities())
                {
                    var detectedMsgs = context.get_ignored_detected_messages(DateTime.UtcNow);

                    foreach( detected_message detectedMsg in detectedMsgs )
                    {
                        detectedMessages.Add(getDetectedMessageFromEntity(detectedMsg, reference));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting detected messages that are being ignored.");
            }

            return detectedMessages;
        }

        /// <summary>
        /// Inserts multiple <see cref="T:DetectedMessages"/> records into the database.
        /// </summary>
        private int insertDetectedMessages(IEnumerable<DetectedMessage> messages)
        {
            // Handles each message in list order. It first cleans up older rows for the message's
            // COM port and label-name pair, once per pair. It then skips the message if the
            // database reports it ignored, and otherwise appends a VALUES tuple and its 11
            // parameters. Cleanup and ignore checks go through an EF context, while the single
            // INSERT runs afterwards on a separate MySqlHelper connection. So cleanup has already
            // run even if the insert then fails.
            _logger.Info("Inserting new detected messages and deleting old.  Items sent:  {0}.", messages.Count());

            // Must match the number of placeholders in each VALUES tuple and the slots filled
            // below, insertIndex through insertIndex + 10; changing one without the others
            // misaligns names and values.
            int parameterCountPerRecord = 11;
            // Sized for every message, ignored ones included, so the slots of skipped messages
            // stay null and are filtered out before execution. Example: 3 messages give 33 slots,
            // with message 1 owning slots 11 to 21.
            var queryParameters = new MySqlParameter[messages.Count() * parameterCountPerRecord];

            StringBuilder query = new StringBuilder("INSERT INTO detected_message(message, insert_timestamp, com_port, baud_rate, parity_id, data_bits, stop_bits_id, flow_control_id, sentence_label_id, sensor_interface_id, ignore_until) VALUES ");

            // One timestamp is shared by every row of the batch, in place of the InsertTimestamp
            // each DetectedMessage carries.
            DateTime insertTimestamp = DateTime.UtcNow;
            List<DetectedMessage> detectedMessages = messages.ToList();
            // Stays false when every message is ignored; in that case no SQL is sent and 0 is
            // returned.
            bool insertSomething = false;
            List<Tuple<int, string>> cleanedOutMessages = new List<Tuple<int, string>>();     // Had to use a list because Tuple does not have a unique ID, even if values are the same

            using (var context = new callarelEntities())
            {
                // Build the query for each log record in the list
                for (var i = 0; i < detectedMessages.Count; i++)
                {
                    // Delete detected messages that are being replaced by new (different) details.
                    Tuple<int, string> clnO = new Tuple<int, string>(detectedMessages[i].ComPort, detectedMessages[i].SentenceLabel == null ? "" : detectedMessages[i].SentenceLabel.Name);
                    // List.Contains compares tuples by value, so cleanup runs once per distinct
                    // port and label name in the batch. Example: messages on COM3 labelled A, A
                    // and unlabelled call cleanupMessages twice, for (3, "A") and (3, ""). Cleanup
                    // runs even for messages that are then skipped as ignored.
                    if (!cleanedOutMessages.Contains(clnO))
                    {
                        // Runs before the batch insert executes, so the rows it removes can never
                        // include the ones this batch adds.
                        cleanupMessages(detectedMessages[i].ComPort, detectedMessages[i].SentenceLabel, context);
                        cleanedOutMessages.Add(clnO);
                    }

                    // Skip any messages on COM Ports or for Sentence Labels being "ignored"
                    if (!messageIsIgnored(detectedMessages[i], context))
                    {
                        insertSomething = true;

                        // Placeholder suffixes use the list index i, which keeps names unique
                        // across rows. A skipped, ignored message leaves its index and parameter
                        // slots unused, and a skipped last message leaves the trailing comma: both
                        // are left out when the query is sent.
                        query.AppendFormat("(@message{0},@insert_timestamp{0},@com_port{0},@baud_rate{0},@parity_id{0},@data_bits{0},@stop_bits_id{0},@flow_control_id{0},@sentence_label_id{0},@sensor_interface_id{0},@ignore_until{0}),", i);
                        // The trailing comma becomes ';' only when the final list item is itself
                        // inserted. Example: with two messages and the second ignored, the text
                        // ends "...@ignore_until0)," and that comma is trimmed at execution
                        // instead.
                        if (i == detectedMessages.Count - 1)
                            query.Replace(',', ';', query.Length - 1, 1);

                        int insertIndex = i * parameterCountPerRecord;
                        // A message longer than 4096 characters is cut to its first 4096, matching
                        // the size declared for the parameter.
                        string truncMessage = detectedMessages[i].Message.Length <= 4096 ? detectedMessages[i].Message : detectedMessages[i].Message.Substring(0, 4096);
                        queryParameters[insertIndex] = new MySqlParameter("@message" + i.ToString(), MySqlDbType.VarChar, 4096) { Value = truncMessage };
                        queryParameters[insertIndex + 1] = new MySqlParameter("@insert_timestamp" + i.ToString(), MySqlDbType.DateTime) { Value = insertTimestamp };
                        queryParameters[insertIndex + 2] = new MySqlParameter("@com_port" + i.ToString(), MySqlDbType.Int32) { Value = detectedMessages[i].ComPort };
                        queryParameters[insertIndex + 3] = new MySqlParameter("@baud_rate" + i.ToString(), MySqlDbType.Int24) { Value = detectedMessages[i].BaudRate };
                        // The null-conditional leaves the parameter value null when the message
                        // has no parity; the stop bits and flow control slots below work the same
                        // way.
                        queryParameters[insertIndex + 4] = new MySqlParameter("@parity_id" + i.ToString(), MySqlDbType.Int32) { Value = detectedMessages[i].Parity?.ID };
                        queryParameters[insertIndex + 5] = new MySqlParameter("@data_bits" + i.ToString(), MySqlDbType.Byte) { Value = (byte)detectedMessages[i].DataBits };
                        queryParameters[insertIndex + 6] = new MySqlParameter("@stop_bits_id" + i.ToString(), MySqlDbType.Int32) { Value = detectedMessages[i].StopBits?.ID };
                        queryParameters[insertIndex + 7] = new MySqlParameter("@flow_control_id" + i.ToString(), MySqlDbType.Int32) { Value = detectedMessages[i].FlowControl?.ID };
                        // The label ID is written only when IsKnownNmeaMessage is true. Otherwise
                        // the parameter value is null even if SentenceLabel is set, and
                        // SentenceLabel is not touched.
                        queryParameters[insertIndex + 8] = new MySqlParameter("@sentence_label_id" + i.ToString(), MySqlDbType.Int32) { Value = detectedMessages[i].IsKnownNmeaMessage ? (int?)detectedMessages[i].SentenceLabel.ID : null };
                        // The interface Guid is sent in its 36-character string form, which fits
                        // the VarChar length of 36 declared here.
                        queryParameters[insertIndex + 9] = new MySqlParameter("@sensor_interface_id" + i.ToString(), MySqlDbType.VarChar, 36) { Value = detectedMessages[i].ComInterface == null ? null : (object)detectedMessages[i].ComInterface.ID.ToString() };
                        queryParameters[insertIndex + 10] = new MySqlParameter("@ignore_until" + i.ToString(), MySqlDbType.DateTime) { Value = detectedMessages[i].IgnoreUntil };
                    }
                }
            }

            int rowsAffected = 0;
            if (insertSomething)
            {
                // Execute the insert query
                rowsAffected = MySqlHelper.ExecuteNonQuery(_mySqlConnString, query.ToString().TrimEnd(','), queryParameters.Where(p => p != null).ToArray());
            }
            _logger.Trace("{0} new detected messages inserted.", rowsAffected);
            return rowsAffected;
        }

        public int AddDetectedMessages(IEnumerable<DetectedMessage> messages)
        {
            // Empty input returns 0 without opening any connection. A null sequence throws from
            // Count before the try block is reached.
            if (messages.Count() == 0)
                return 0;
            int count = 0;
            try
            {
                count = insertDetectedMessages(messages);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered inserting detected messages to the database.");
                // Unlike most methods here, the exception is logged and then thrown on, so callers
                // such as AddFromACQ see insert failures.
                throw ex;
            }
            return count;
        }

        /// <summary>
        /// Removes every row, including those with an ignore_until date;
        /// CleanupMessagesExceptIgnored keeps those rows.
        /// </summary>
        public void DeleteAllMessages()
        {
            _logger.Info("Deleting all detected messages");
            try
            {
                using (var context = new callarelEntities())
                {
                    context.Database.ExecuteSqlCommand("DELETE FROM detected_message");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting all detected messages");
            }
        }

        public void DeleteAllMessages(int[] comPortNos)
        {
            // The ports travel as one comma-separated string; for example {3, 5} becomes "3, 5",
            // and an empty array sends an empty string.
            string portNumbers = string.Join(", ", comPortNos);

            _logger.Info("Deleting all detected messages on COM Ports {0}", portNumbers);
            try
            {
                using (var context = new callarelEntities())
                {
                    context.delete_detected_messages(portNumbers);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting all detected messages on COM Ports {0}", portNumbers);
            }
        }

        public void CleanupMessagesExceptIgnored()
        {
            _logger.Info("Deleting all not-ignored detected_message records.");
            try
            {
                using (var context = new callarelEntities())
                {
                    // Deleting all that don't have an ignore-until value
                    context.Database.ExecuteSqlCommand("DELETE FROM detected_message WHERE ignore_until IS NULL");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting all not-ignored detected_message records.");
            }
        }

        public void DeleteNmeaMessages(int comPortNo, int sentenceLabelID)
        {
            _logger.Info("Deleting NMEA detected messages on COM Port {0}, sentence label ID {1}", comPortNo, sentenceLabelID);
            try
            {
                using (var context = new callarelEntities())
                {
                    // Passes true as the last argument; SetMessageIgnored calls the same function
                    // with false after setting its ignore date.
                    context.delete_nmea_detected_messages(comPortNo, sentenceLabelID, true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting NMEA standard detected messages on COM Port {0}, sentence label ID {1}", comPortNo, sentenceLabelID);
            }
        }

        public void DeleteUnknownMessages(int comPortNo)
        {
            _logger.Info("Deleting Unknown-type detected messages on COM Port {0}", comPortNo);
            try
            {
                using (var context = new callarelEntities())
                {
                    context.delete_unknown_detected_messages(comPortNo);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting Unknown-type detected messages on COM Port {0}", comPortNo);
            }
        }

        /// <summary>
        /// Turns one raw ACQ message into one or more detected messages. If it contains no known
        /// sentence label, it is stored whole and unlabelled. Otherwise it is split at every label
        /// occurrence, and each piece that starts with a label is stored with that label. Insert
        /// errors propagate from AddDetectedMessages.
        /// </summary>
        public int AddFromACQ(SensorInterfaceModel sensorInterface, string message)
        {
            _logger.Info($"ACQ has sent an unrecognized message on sensor interface {sensorInterface.ID}.  Inserting into detected messages.");

            List<DetectedMessage> detectedMessages = new List<DetectedMessage>();

            // Reads the configuration repository's Reference, whereas the read methods use
            // ReferenceModel.Instance.
            List<UERefModel> sentenceLabels = GetSentenceLabels(_configRepository.Reference, message);
            if (sentenceLabels.Count == 0)
            {
                detectedMessages.Add(getDetectedMessage(sensorInterface, message, null));
                _logger.Trace("Adding single unrecognized message from ACQ as a detected message.  No known sentence label found in message.");
                return AddDetectedMessages(detectedMessages);
            }


            _logger.Trace("Splitting unrecognized message at sentence labels.");
            List<string> splitMessages = SplitAtSentenceLabels(message, sentenceLabels);

            _logger.Trace($"Adding {splitMessages.Count} unrecognized message from ACQ as detected messages.  Sentence labels found in message string.");

            // Each piece is paired with the first label in sentenceLabels that it starts with. A
            // piece that starts with none, such as text before the first label, is dropped.
            // Example with a label named GGA: "xxGGAabc" splits into "xx" and "GGAabc", and only
            // "GGAabc" is stored.
            for (int i = 0; i < splitMessages.Count; i++)
            {
                foreach (UERefModel sentenceLabel in sentenceLabels)
                {
                    if (splitMessages[i].StartsWith(sentenceLabel.Name))
                    {
                        detectedMessages.Add(getDetectedMessage(sensorInterface, splitMessages[i], sentenceLabel));
                        break;
                    }
                }
            }

            return AddDetectedMessages(detectedMessages);
        }

        public void SetMessageIgnored(int comPortNo, int sentenceLabelID, int noOfWeeks)
        {
            _logger.Trace($"Setting the Ignore Until date for detected messages with sentence label ID {sentenceLabelID} on COM{comPortNo}");
            try
            {
                // A week count of zero means indefinitely and uses the MySQL maximum date.
                // Otherwise the date is now plus seven days per week; for example, 3 weeks gives
                // now plus 21 days.
                DateTime ignoreUntil = noOfWeeks == 0 ? ReferenceModel.MaxDateTimeValueMySql : DateTime.UtcNow.AddDays(noOfWeeks * 7);

                using (var context = new callarelEntities())
                {
                    // Only the first matching row receives the ignore date. The function call
                    // after the if runs whether or not a row was found.
                    var messageRecord = context.detected_message.Where(m => m.com_port == comPortNo && m.sentence_label_id == sentenceLabelID).FirstOrDefault();
                    if (messageRecord != null)
                    {
                        messageRecord.ignore_until = ignoreUntil;
                        context.Entry(messageRecord).State = EntityState.Modified;
                        context.SaveChanges();
                    }
                    context.delete_nmea_detected_messages(comPortNo, sentenceLabelID, false);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error setting the Ignore Until date for detected messages with sentence label ID {sentenceLabelID} on COM{comPortNo}");
            }
        }

        public void StopIgnoringMessage(int comPortNo, int sentenceLabelID)
        {
            _logger.Trace($"Ending the auto-detect ignoring of detected messages with sentence label ID {sentenceLabelID} on COM{comPortNo}");
            try
            {
                using (var context = new callarelEntities())
                {
                    // Every matching row is cleared and all are saved in one SaveChanges. Once
                    // ignore_until is null, these rows fall under the delete in
                    // CleanupMessagesExceptIgnored.
                    var messageRecords = context.detected_message.Where(m => m.com_port == comPortNo && m.sentence_label_id == sentenceLabelID);

                    foreach (var msgRec in messageRecords)
                    {
                        msgRec.ignore_until = null;
                        context.Entry(msgRec).State = EntityState.Modified;
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error ending the auto-detect ignoring of detected messages with sentence label ID {sentenceLabelID} on COM{comPortNo}");
            }
        }

        public string GetLastDetectedMessage(int comPortNo)
        {
            _logger.Trace("Getting the last detected message on COM{0}.", comPortNo);
            string lastMessage = null;
            try
            {
                using (var context = new callarelEntities())
                {
                    // Picks the newest row by insert_timestamp. The result is null when the port
                    // has no rows or when the query fails.
                    lastMessage = context.detected_message.Where(m => m.com_port == comPortNo).OrderByDescending(m => m.insert_timestamp).FirstOrDefault()?.message;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting the last detected message on COM{0}.", comPortNo);
            }

            return lastMessage;
        }

        #endregion

        #region AUTO-DETECT IGNORE METHODS

        public List<IgnoredComPort> GetIgnoredComPorts()
        {
            _logger.Info("Getting all COM Ports that are being ignored for auto-detect processing.");
            DateTime now = DateTime.UtcNow;

            try
            {
                using (var context = new callarelEntities())
                {
                    // Only records whose ignore_until is now or later are returned; expired ones
                    // are cleared by DeleteExpiredIgnoredComPorts, not here.
                    var ignoreRecord = context.ignored_com_port.Where(cp => cp.ignore_until >= now);

                    List<IgnoredComPort> comPorts = new List<IgnoredComPort>();
                    foreach(var r in ignoreRecord)
                    {
                        // An ignore_port_reason_id missing from IgnorePortReasons throws, and the
                        // catch then turns the whole call into an empty list.
                        comPorts.Add(new IgnoredComPort() { ComPort = r.com_port, IgnoreUntil = r.ignore_until, IgnoreReason = ReferenceModel.Instance.IgnorePortReasons[r.ignore_port_reason_id], LockingTemplateID =  r.locking_template_id });
                    }
                    return comPorts;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting detected messages.");
            }

            return new List<IgnoredComPort>();
        }

        public void DeleteIgnoredComPort(int comPortNo)
        {
            _logger.Info($"Deleting an ignore-for-auto-detect record on COM{comPortNo} if allowable.  This stops auto-detect ignoring for the port.");
            try
            {
                using (var context = new callarelEntities())
                {
                    // Only a record with reason ID 1, the user-set reason, is removed. A port
                    // ignored for any other reason, such as a template lock, keeps its record.
                    // Nothing happens when no such record exists.
                    var ignoreComPort = context.ignored_com_port.Where(c => c.com_port == comPortNo && c.ignore_port_reason_id == 1).FirstOrDefault();
                    if (ignoreComPort == null)
                        return;
                    context.Entry(ignoreComPort).State = EntityState.Deleted;
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting an ignore-for-auto-detect record on COM Port {0}", comPortNo);
            }
        }

        public void DeleteExpiredIgnoredComPorts()
        {
            _logger.Info("Deleting expired ignore-for-auto-detect COM Port records.");
            try
            {
                using (var context = new callarelEntities())
                {
                    // Hands the current UTC time to the delete function, the same clock the
                    // setters in this class use when they write ignore dates.
                    context.delete_expired_ignored_com_ports(DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting expired ignore-for-auto-detect COM Port records.");
            }
        }

        public void DeleteExpiredIgnoredMessages()
        {
            _logger.Info("Deleting expired ignore-for-auto-detect Detected Message records.");
            try
            {
                using (var context = new callarelEntities())
                {
                    context.delete_expired_ignored_messages(DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting expired ignore-for-auto-detect Detected Message records.");
            }
        }

        public void SetPortIgnoredByUser(int comPortNo, int noOfWeeks)
        {
            try
            {
                // Uses the same week-to-date rule as SetMessageIgnored: zero weeks means the MySQL
                // maximum date.
                DateTime ignoreUntil = noOfWeeks == 0 ? ReferenceModel.MaxDateTimeValueMySql : DateTime.UtcNow.AddDays(noOfWeeks * 7);

                using (var context = new callarelEntities())
                {
                    // If the reason row with ID 1 is absent, reading ignore_reason throws and the
                    // catch logs it without changing anything.
                    var reason = context.ignore_port_reason.Find(1).ignore_reason;
                    // ignored_com_port is found by port number, so a port has at most one ignore
                    // record. The three branches below decide whether that record is created,
                    // updated or left as it is.
                    var ignorePort = context.ignored_com_port.Find(comPortNo);

                    if (ignorePort == null)
                    {
                        _logger.Info($"Setting COM{comPortNo} to be ignored (Reason '{reason}') for {noOfWeeks} weeks until {ignoreUntil}.");
                        ignorePort = new ignored_com_port
                        {
                            com_port = comPortNo,
                            ignore_until = ignoreUntil,
                            ignore_port_reason_id = 1
                        };
                        context.Set<ignored_com_port>().Add(ignorePort);
                        context.SaveChanges();
                    }
                    else if (ignorePort.ignore_port_reason_id == 1)     // user-set ignore reasons can be changed as user sees fit.  other reasons must be respected.
                    {
                        _logger.Info($"Updating COM{comPortNo} to be ignored (Reason '{reason}') until {ignoreUntil}.");
                        ignorePort.ignore_until = ignoreUntil;
                        context.Entry(ignorePort).State = EntityState.Modified;
                        context.SaveChanges();
                    }
                    else
                    {
                        _logger.Info($"Requested COM{comPortNo} to be ignored (Reason '{reason}') but it is already being ignored for Reason '{ignorePort.ignore_port_reason.ignore_reason}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error setting COM{comPortNo} to be Ignored by User.");
            }
        }

        public void SetPortLockedByTemplate(Guid lockingTemplateID, int comPortNo)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    var template = context.template.Find(lockingTemplateID);

                    var userReason = context.ignore_port_reason.Find(1).ignore_reason;
                    var templateReason = context.ignore_port_reason.Find(3);

                    // A template lock has no end date; it lasts until SetPortUnlockedByTemplate
                    // deletes the record.
                    DateTime ignoreUntil = ReferenceModel.MaxDateTimeValueMySql;

                    // A lock is created on a port with no record. It also replaces a user-set
                    // ignore (reason 1), turning it into reason 3 with the template ID. Any other
                    // existing reason leaves the record untouched and is only logged.
                    var ignorePort = context.ignored_com_port.Find(comPortNo);

                    if (ignorePort == null)
                    {
                        _logger.Info($"Setting COM{comPortNo} to be ignored (Reason: {templateReason.ignore_reason}, Template: {lockingTemplateID}) indefinitely.");
                        ignorePort = new ignored_com_port
                        {
                            com_port = comPortNo,
                            ignore_until = ignoreUntil,
                            ignore_port_reason_id = 3,
                            locking_template_id = lockingTemplateID
                        };
                        context.Set<ignored_com_port>().Add(ignorePort);
                        context.SaveChanges();
                    }
                    else if (ignorePort.ignore_port_reason_id == 1)     // existing user set ignore (reason 1) can be replaced.  other reasons must be respected.
                    {
                        _logger.Info($"Updating COM{comPortNo} to be ignored (Reason: {templateReason.ignore_reason}, Template: {lockingTemplateID}) indefinitely.");
                        ignorePort.ignore_until= ignoreUntil;
                        ignorePort.ignore_port_reason_id = 3;
                        ignorePort.locking_template_id = lockingTemplateID;
                        context.Entry(ignorePort).State = EntityState.Modified;
                        context.SaveChanges();
                    }
                    else
                    {
                        _logger.Info($"Requested COM{comPortNo} to be ignored (Reason: {templateReason.ignore_reason}, Template: {lockingTemplateID}) but it is already being ignored for Reason '{ignorePort.ignore_port_reason.ignore_reason}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error setting COM{comPortNo} to be Locked by Template {lockingTemplateID}.");
            }
        }

        public void SetPortUnlockedByTemplate(Guid lockingTemplateID)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    var template = context.template.Find(lockingTemplateID);

                    // Deletes the first record carrying this template ID, whatever its reason. If
                    // the template row is missing, building the log message in the else branch
                    // throws before the delete, and the catch logs it.
                    var ignorePort = context.ignored_com_port.Where(p => p.locking_template_id == lockingTemplateID).FirstOrDefault();

                    if (ignorePort == null)
                    {
                        _logger.Info($"Requested to release COM Port lock by Template {lockingTemplateID} but no ignored_com_port record found for the Template.");
                    }
                    else
                    {
                        _logger.Info($"Releasing the Template lock on COM{ignorePort.com_port} for Template '{template.template_name}'");
                        context.Entry(ignorePort).State = EntityState.Deleted;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error releasing the Template COM Port lock by Template {lockingTemplateID}");
            }
        }

        public void AddUpdateAutoDetectionStatus(ListenEventArgs listenDetails)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    // Status rows are found by port name, so each port has one row, created on its
                    // first listen and updated afterwards.
                    var statusRow = context.auto_detection_status.Find(listenDetails.ComPort);
                    // A quick test records only a short notice; a full listen records the five
                    // serial settings being tried.
                    string status = listenDetails.IsQuickTest ? "Initial test for data..." : $"Listening on Baud: {listenDetails.ComPortSettings.BaudRate},  Parity: {listenDetails.ComPortSettings.ParityValue},  Data Bits: {listenDetails.ComPortSettings.DataBits},  Stop Bits: {listenDetails.ComPortSettings.StopBitsValue},  Flow Control: {listenDetails.ComPortSettings.FlowControl}";

                    if (statusRow == null)
                    {
                        auto_detection_status auto_Detection_Status = new auto_detection_status
                        {
                            port_name = listenDetails.ComPort,
                            is_detecting = true,
                            status_details = status
                        };
                        context.auto_detection_status.Add(auto_Detection_Status);
                        context.SaveChanges();
                    }
                    else
                    {
                        statusRow.is_detecting = true;
                        statusRow.status_details = status;
                        // Clearing the completion time and reason marks the port as detecting
                        // again, so a restart does not keep showing the previous result.
                        statusRow.detection_complete = null;
                        statusRow.detection_complete_reason = null;
                        context.Entry(statusRow).State = EntityState.Modified;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error adding an auto-detection status record for " + listenDetails.ComPort);
            }
        }

        public void DeleteAutoDetectionStatus(string portName)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    var statusRow = context.auto_detection_status.Find(portName);

                    if (statusRow != null)
                    {
                        context.auto_detection_status.Remove(statusRow);
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting auto-detection status record for " + portName);
            }
        }

        public void DeleteAutoDetectionStatus()
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    // RemoveRange loads every status row into the context and marks each one
                    // deleted; SaveChanges then removes them.
                    context.auto_detection_status.RemoveRange(context.auto_detection_status);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting all auto-detection status records");
            }
        }

        public List<auto_detection_status> GetAutoDetectionStatus()
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    // ToList materialises the rows before the context is disposed; on failure an
                    // empty list is returned instead.
                    return context.auto_detection_status.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting auto-detection status.");
            }
            return new List<auto_detection_status>();
        }

        public auto_detection_status GetAutoDetectionStatus(string portName)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    // Returns null both when the port has no status row and when the lookup fails.
                    return context.auto_detection_status.Find(portName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting auto-detection status for " + portName + ".");
            }

            return null;
        }

        public void SetPortDetectionComplete(string portName, DetectionCompleteReason reason)
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    var statusRow = context.auto_detection_status.Find(portName);
                    var now = DateTime.UtcNow;

                    // now is UTC, and the Z in the format string is copied as a literal character.
                    // A reason not listed in the switch adds no text, leaving only the timestamp
                    // sentence.
                    string status = "Detection complete at " + now.ToString("yyyy-MM-dd HH:mm:ssZ") + ".";
                    switch (reason)
                    {
                        case DetectionCompleteReason.MessagesFound:
                            status += "  Valid messages found.  Results displayed.";
                            break;
                        case DetectionCompleteReason.DetectionStopped:
                            status += "  Process was stopped.";
                            break;
                        case DetectionCompleteReason.TestFoundNoData:
                            status += "  Initial testing found no data on the port.";
                            break;
                        case DetectionCompleteReason.CommonSettingsExhausted:
                            status += "  No data found after listening on common settings.";
                            break;
                        case DetectionCompleteReason.AllSettingsExhausted:
                            status += "  No data found after listening on all possible settings.";
                            break;
                    }

                    // Creates the row when the port has none, so completion can be recorded even
                    // for a port never marked as detecting.
                    if (statusRow == null)
                    {
                        auto_detection_status auto_Detection_Status = new auto_detection_status
                        {
                            port_name = portName,
                            is_detecting = false,
                            status_details = status,
                            detection_complete = now,
                            detection_complete_reason = reason.ToString()
                        };
                        context.auto_detection_status.Add(auto_Detection_Status);
                        context.SaveChanges();
                    }
                    else
                    {
                        statusRow.is_detecting = false;
                        statusRow.status_details = status;
                        statusRow.detection_complete = now;
                        statusRow.detection_complete_reason = reason.ToString();
                        context.Entry(statusRow).State = EntityState.Modified;
                        context.SaveChanges();
                    }
                }
            }
            catch( Exception ex )
            {
                _logger.Error(ex, "Error setting auto-detction complete in the database for " + portName);
            }
        }

        #endregion

        #region PRIVATE METHODS

        private DetectedMessage getDetectedMessage(SensorInterfaceModel sensorInterface, string message, UERefModel sentenceLabel)
        {
            // A sensor interface that is not a ComInterfaceModel yields a message with port, baud
            // rate and data bits of 0. Its serial settings and ComInterface are null.
            var comIfc = sensorInterface as ComInterfaceModel;

            DetectedMessage detectedMessage = new DetectedMessage(message)
            {
                InsertTimestamp = DateTime.UtcNow,
                ComPort = comIfc == null ? 0 : comIfc.ComPort,
                BaudRate = comIfc == null ? 0 : comIfc.BaudRate,
                Parity = comIfc?.Parity,
                DataBits = comIfc == null ? 0 : comIfc.DataBits,
                StopBits = comIfc?.StopBits,
                FlowControl = comIfc?.FlowControl,
                SentenceLabel = sentenceLabel,
                ComInterface = comIfc
            };

            return detectedMessage;
        }

        private DetectedMessage getDetectedMessageFromEntity(detected_message entity, ReferenceModel reference)
        {
            // The interface is resolved only when the row has an interface ID, a device
            // configuration is loaded, the ID is in its ConfigModels, and the model is a
            // ComInterfaceModel. Any other case leaves ComInterface null.
            var comIfc = !entity.sensor_interface_id.HasValue ? null :
                            (_configRepository.CurrentDeviceConfiguration == null ? null :
                                (_configRepository.CurrentDeviceConfiguration.ConfigModels.ContainsKey(entity.sensor_interface_id.Value) ? _configRepository.CurrentDeviceConfiguration.ConfigModels[entity.sensor_interface_id.Value] as ComInterfaceModel : null));

            // The reference dictionaries are indexed directly, so an ID missing from them throws.
            // That ends the calling read method with the partial list built so far.
            DetectedMessage detectedMessage =
                new DetectedMessage(entity.message)
                {
                    ID = entity.detected_message_id,
                    InsertTimestamp = entity.insert_timestamp,
                    ComPort = entity.com_port,
                    BaudRate = entity.baud_rate,
                    Parity = reference.Parities[entity.parity_id],
                    DataBits = entity.data_bits,
                    StopBits = reference.StopBits[entity.stop_bits_id],
                    FlowControl = reference.FlowControls[entity.flow_control_id],
                    SentenceLabel = entity.sentence_label_id == null ? null : reference.SentenceLabels[entity.sentence_label_id.Value],
                    ComInterface = comIfc,
                    IgnoreUntil = entity.ignore_until
                }; 

            return detectedMessage;
        }

        private bool messageIsIgnored(DetectedMessage message, callarelEntities context)
        {
            // Expects the function to return at least one row holding a value; otherwise First or
            // Value throws. The exception then leaves insertDetectedMessages and is logged and
            // rethrown by AddDetectedMessages.
            bool isIgnored = context.message_is_ignored_for_autodetect(message.ComPort, message.SentenceLabel?.ID, DateTime.UtcNow).First().Value;
            return isIgnored;
        }

        private void cleanupMessages(int comPort, UERefModel sentenceLabel, callarelEntities context)
        {
            int? sentenceLabelID = sentenceLabel?.ID;
            try
            {
                // Failures here are logged and swallowed, so one failed cleanup does not stop the
                // rest of the batch from being checked and inserted.
                context.cleanup_for_detected_msg_insert(comPort, sentenceLabelID);
            }
            catch( Exception ex )
            {
                _logger.Error(ex, "Error cleaning up detected messages on COM Port {0}, sentence label ID {1}", comPort, sentenceLabelID);
            }
        }

        /// <summary>
        /// Labels flagged IsOtherItem are never searched for. The test is a substring match
        /// anywhere in the text, so labels come back in the reference dictionary's order, not in
        /// their order in the message.
        /// </summary>
        public static List<UERefModel> GetSentenceLabels(ReferenceModel reference, string messageData)
        {
            // Get all sentence labels in our reference
            var sentenceLabels = reference.SentenceLabels.Values.Where(sl => sl.IsOtherItem == false).ToList();

            // Get just those that appear in the message data
            var foundSentenceLabels = new List<UERefModel>();
            foreach (var sentenceLabel in sentenceLabels)
            {
                if (messageData.Contains(sentenceLabel.Name))
                {
                    foundSentenceLabels.Add(sentenceLabel);
                }
            }

            // Return the found items
            return foundSentenceLabels;
        }

        /// <summary>
        /// Cuts the text just before each position where any label name starts, keeping every
        /// character. Example with labels "GGA" and "RMC": "xxGGAabcRMCdef" gives "xx", "GGAabc"
        /// and "RMCdef". With an empty label list, the whole text is the only piece.
        /// </summary>
        public static List<string> SplitAtSentenceLabels(string data, List<UERefModel> sentenceLabels)
        {
            List<string> messages = new List<string>();
            if(sentenceLabels.Count == 0)
            {
                messages.Add(data);
                return messages;
            }


            var sentenceLabelNames = sentenceLabels.Select(l => l.Name).ToList();

            int startIndex = 0;
            for (int msgDataIndex = 0; msgDataIndex < data.Length; msgDataIndex++)
            {
                string remainder = data.Substring(msgDataIndex);
                foreach (string name in sentenceLabelNames)
                {
                    // The cut point is the index itself, so the order in which names are checked
                    // does not change the pieces. It matters only later, when AddFromACQ pairs
                    // each piece with a label.
                    if (remainder.StartsWith(name))
                    {
                        // Found the beginning of a message

                        string message = data.Substring(startIndex, msgDataIndex - startIndex);
                        // An empty piece arises only at index 0. startIndex then stays 0, so a
                        // label at the very start remains the front of the next piece.
                        if (message.Length > 0)
                        {
                            messages.Add(message);
                            startIndex = msgDataIndex;
                        }
                        break;
                    }
                }
            }

            // The text from the last label start to the end forms the final piece.
            string lastMessage = data.Substring(startIndex);
            if (lastMessage.Length > 0)
            {
                messages.Add(lastMessage);
            }

            return messages;
        }

        #endregion
    }
}
