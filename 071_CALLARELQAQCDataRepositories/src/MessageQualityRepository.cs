/*
 * Reads QAQC messages from MySQL in batches through the get_qaqc_messages stored procedure and
 * wraps each row in a MessageObservation whose source is built from the row's message definition
 * id. The constructor takes the inner provider connection string and the batch size from
 * configuration. Both public Get methods share the one connection field and open it themselves
 * when its state is Closed. GetMessageSets groups a batch by source into ObservationSets, while
 * GetMessages returns a flat list with timestamps marked UTC. Each returns a new token through an
 * out parameter, and the caller passes that token back to continue after the batch it already has.
 */
using MySql.Data.MySqlClient;
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor;
using CALLAREL.QAQCDataRepositories.Interfaces;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Linq;


namespace CALLAREL.QAQCDataRepositories
{
    public class MessageQualityRepository : IMessageQualityRepository
    {
        private MySqlConnection _dbConnection;
        private readonly string _dbConnStr;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly SourceId _sourceId;

        private readonly int _messageQueryLimit;

        /// <summary>
        /// Written with the connection's state after a failed open or after a recovery in the catch
        /// blocks.
        /// </summary>
        private ConnectionState _lastConnectionState = ConnectionState.Closed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageQualityRepository"/> class.
        /// </summary>
        public MessageQualityRepository()
        {
            var connStr = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
            // Keeps the text after the "provider connection string=" marker. The marker is 27
            // characters long, so adding 28 also skips the character after it, which is the
            // opening quote in an Entity Framework style string. The next line then drops the
            // final character, the closing quote.
            _dbConnStr = connStr.Substring(connStr.IndexOf("provider connection string=", StringComparison.Ordinal) + 28);
            _dbConnStr = _dbConnStr.Substring(0, _dbConnStr.Length - 1);
            _sourceId = SourceIdFactory.Unknown("");

            var limitStr = ConfigurationManager.AppSettings["MessageQueryLimit"];
            // int.Parse throws if the setting is missing or is not a number, so the repository
            // cannot be built without a valid batch size.
            _messageQueryLimit = int.Parse(limitStr);
        }

        public void Open()
        {
            // Each call creates a new MySqlConnection and replaces the one in the field.
            _dbConnection = new MySqlConnection(_dbConnStr);
            _dbConnection.Open();
        }

        public void Close()
        {
            _dbConnection.Close();
        }

        [DataObjectMethod(DataObjectMethodType.Select)]
        public ObservationSet[] GetMessageSets(string token, out string newToken, out bool error)
        {
            error = false;

            try
            {
                // initialize the message query connextion;
                if (_dbConnection.State == ConnectionState.Closed)
                {
                    // A MySqlException here is handled locally and leads to the early return
                    // below, not to the outer catch.
                    try
                    {
                        Open();
                    }
                    catch (MySqlException)
                    {
                        error = true;
                        _lastConnectionState = _dbConnection.State;
                    }

                    // If the open failed, the call returns an empty batch with the token
                    // unchanged, so the next call resumes from the same point.
                    if (error)
                    {
                        newToken = token;
                        return new ObservationSet[0];
                    }
                }

                var data = getMessageSets(token, out newToken);
                error = false;
                return data;
            }
            catch (Exception)
            {
                error = true;
                Open();
                _lastConnectionState = _dbConnection.State;

                var data = getMessageSets(token, out newToken);

                error = false;
                return data;
            }

        }

        /// <summary>
        /// Follows the same open, fallback and retry flow as GetMessageSets, but returns the
        /// observations ungrouped.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select)]
        public List<MessageObservation> GetMessages(string token, out string newToken, out bool error)
        {
            error = false;

            try
            {
                // initialize the message query connextion;
                if (_dbConnection.State == ConnectionState.Closed)
                {
                    try
                    {
                        Open();
                    }
                    catch (MySqlException)
                    {
                        error = true;
                        _lastConnectionState = _dbConnection.State;
                    }

                    if (error)
                    {
                        newToken = token;
                        return new List<MessageObservation>();
                    }
                }
                var data = getMessages(token, out newToken);
                error = false;
                return data;
            }
            catch (Exception)
            {
                error = true;
                Open();
                _lastConnectionState = _dbConnection.State;

                var data = getMessages(token, out newToken);
                error = false;
                return data;
            }
        }

        private ObservationSet[] getMessageSets(string token, out string newToken)
        {
            var cmd = new MySqlCommand()
            {
                Connection = _dbConnection,
                CommandText = "get_qaqc_messages",
                CommandType = CommandType.StoredProcedure
            };

            // The procedure takes the last processed token and the batch limit, and returns the
            // token for the next call through the output parameter.
            cmd.Parameters.Add(new MySqlParameter("processed_token_in", token));
            cmd.Parameters.Add(new MySqlParameter("take_limit_in", _messageQueryLimit));
            var pToken = new MySqlParameter("new_token_out", MySqlDbType.String);
            cmd.Parameters.Add(pToken);
            cmd.Parameters["@new_token_out"].Direction = ParameterDirection.Output;

            var dataReader = cmd.ExecuteReader();
            var messageList = new List<message>();
            while (dataReader.Read())
            {
                // message_definition_id must hold Guid text. A null or malformed value throws
                // here, and the public caller's catch then retries the whole batch.
                var message = new message()
                {
                    message_definition_id = new Guid(Convert.ToString(dataReader["message_definition_id"])),
                    message_id = Convert.ToInt32(dataReader["message_id"]),
                    message_value = Convert.ToString(dataReader["message_value"]),
                    timestamp = Convert.ToDateTime(dataReader["timestamp"])
                };

                messageList.Add(message);
            }


            var ObsAndBREpair = messageList.Select(x => new MessageObservation((SourceIdFactory.Message(x.message_definition_id, "")), x));
            var observations = ObsAndBREpair.ToList();



            // Messages go into the same set only when their Source values compare equal. For
            // example, rows with definitions A, B, A give two sets: A with two observations and B
            // with one, in the order each key first appears.
            var squarifiedStreams = observations.GroupBy(s => s.Source).ToList();

            var data = new List<ObservationSet>();

            foreach (var stream in squarifiedStreams)
            {
                data.Add(new ObservationSet(stream.Key, stream.ToArray()));
            }
            // Output parameter values are filled in only once the reader is closed, so the token
            // must be read after this Close.
            dataReader.Close();
            newToken = cmd.Parameters["@new_token_out"].Value.ToString();

            return data.ToArray();
        }

        private List<MessageObservation> getMessages(string token, out string newToken)
        {
            var cmd = new MySqlCommand()
            {
                Connection = _dbConnection,
                CommandText = "get_qaqc_messages",
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.Add(new MySqlParameter("processed_token_in", token));
            cmd.Parameters.Add(new MySqlParameter("take_limit_in", _messageQueryLimit));
            var pToken = new MySqlParameter("new_token_out", MySqlDbType.String);
            cmd.Parameters.Add(pToken);
            cmd.Parameters["@new_token_out"].Direction = ParameterDirection.Output;

            var dataReader = cmd.ExecuteReader();
            var messageList = new List<message>();
            while (dataReader.Read())
            {
                var message = new message()
                {
                    message_definition_id = new Guid(Convert.ToString(dataReader["message_definition_id"])),
                    message_id = Convert.ToInt32(dataReader["message_id"]),
                    message_value = Convert.ToString(dataReader["message_value"]),
                    timestamp = DateTime.SpecifyKind(Convert.ToDateTime(dataReader["timestamp"]), DateTimeKind.Utc)
                };

                messageList.Add(message);
            }


            var ObsAndBREpair = messageList.Select(x => new MessageObservation((SourceIdFactory.Message(x.message_definition_id, "")), x));
            var observations = ObsAndBREpair.ToList();

            dataReader.Close();
            // The token comes from the output parameter, as in getMessageSets, so it is only read
            // after the reader is closed.
            newToken = cmd.Parameters["@new_token_out"].Value.ToString();


            return observations;
        }
    }
}
