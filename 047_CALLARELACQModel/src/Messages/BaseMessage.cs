using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.ACQModel.DataFields;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Base for every configured record type. Subclasses decide whether incoming text belongs to
    /// them and where it ends, and this class stamps, trims, parses and publishes each record.
    /// </summary>
    public abstract class BaseMessage : IMessageDefinition, IConfigurable, IDisposable, IDataFieldFinder
    {
        /// <summary>
        /// Static array of characters whose ASCII codes are between 0 and 31.
        /// </summary>
        /// <remarks>
        /// Starts as null and is filled with every character below 32 by the first constructed message.
        /// </remarks>
        public static volatile char[] VALID_CONTROL_CHARS = null;    // filled in by the constructor
        
        #region Constructor
        /// <summary>
        /// The control-character table is shared by all instances and is built once by whichever
        /// message is constructed first. Two messages built at the same moment may both build it,
        /// which yields the same 32 characters.
        /// </summary>
        public BaseMessage()
        {
            this.Metrics = new DataMetrics();

            this.DataFields = new List<IDataField>();   // for DataFields

            if(VALID_CONTROL_CHARS == null)
            {
                // Publishes an empty array while the table is being built, so a concurrent Update
                // trims nothing rather than dereferencing null.
                VALID_CONTROL_CHARS = new char[0];
                List<char> curControlChars = new List<char>();
                for(int asciiCode = 0; asciiCode < 32; asciiCode++)
                {
                    curControlChars.Add((char)asciiCode);
                }
                VALID_CONTROL_CHARS = curControlChars.ToArray();
            }

            // New messages count as requested and freshly kept alive until a client says
            // otherwise.
            this.IsRequestedByClient = true;
            this.LatestKeepAlive = DateTime.UtcNow;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Property indicating whether this message is requested by any client connection
        /// </summary>
        public bool IsRequestedByClient { get; set; }

        /// <summary>
        /// Property indicating the last update (keep alive msg) of the parent client of this message
        /// </summary>
        /// <remarks>
        /// Will be null if this message isn't controlled by a client, for instance NPDB messages that are created at the front of the NPDB queue
        /// </remarks>
        public DateTime? LatestKeepAlive { get; set; }

        /// <summary>
        /// Gives DateTime.MinValue until the first record arrives, so callers can compare ages
        /// without a null check.
        /// </summary>
        public DateTime LastUpdated
        {
            get
            {
                if(this.CurrentValue != null)
                {
                    return this.CurrentValue.Timestamp;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        public SourceId MsgSourceID { get; private set; }

        public IConfigModel DetailedConfiguration
        {
            get
            {
                lock(this._lock)
                {
                    return this._configModel;
                }
            }
            // Setting the configuration rebuilds the source id and parser from it. Data fields
            // that already exist are kept.
            set
            {
                lock(this._lock)
                {
                    this._configModel = value;
                }

                // Runs outside the lock because subclass overrides read DetailedConfiguration
                // again, and that getter takes the same lock.
                SetupMessage();
            }
        }

        protected IMessageParser Parser { get; set; }

        public StringObservation CurrentValue
        {
            get
            {
                lock(this._lock)
                {
                    return this._currentValue;
                }
            }
            protected set
            {
                this._currentValue = value;
            }
        }

        public event EventHandler<StringObservation> MessageUpdated;
        #endregion

        #region Protected Properties
        protected Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Private Properties
        private readonly object _lock = new object();
        private IConfigModel _configModel;
        private StringObservation _currentValue;
        #endregion

        #region IConfigurable
        public List<IDataField> DataFields { get; protected set; }

        public Guid ID
        {
            get
            {
                return this.DetailedConfiguration.ID;
            }
        }

        /// <summary>
        /// A '\0' result means no terminator is configured. IndexOf('\0') then matches only a
        /// literal NUL in the input.
        /// </summary>
        public char TerminationCharacter
        {
            get
            {
                if(this.MessageDefConfigModel.TerminationCharacter != null)
                {
                    return (char)this.MessageDefConfigModel.TerminationCharacter.CharAsciiCode;
                }
                else return '\0';
            }
        }

        /// <summary>
        /// Only fixed-record definitions have a size limit. For every other type, Int32.MaxValue
        /// means the length test never fires, so a terminator is required.
        /// </summary>
        public int MaxRecordSize
        {
            get
            {
                // default to max int value
                return this.MessageDefConfigModel is FixedMessageDefModel ? (this.MessageDefConfigModel as FixedMessageDefModel).RecordSize : Int32.MaxValue; 
            }
        }
        #endregion

        /// <summary>
        /// Property which provides a reference to the device (sensor interface) which produces this message
        /// </summary>
        public ISensorInterface Device { get; set; }

        /// <summary>
        /// Property which provides access to a collection of metrics for this message (number of messages received, data rate, etc)
        /// </summary>
        public DataMetrics Metrics { get; protected set; }

        protected MessageDefinitionModel MessageDefConfigModel
        {
            get
            {
                return (this.DetailedConfiguration as MessageDefinitionModel);
            }
        }

        #region Update
        /// <summary>
        /// Updates the value and timestamp of the message
        /// </summary>
        /// <remarks>Used by composition classes, that is this is Abstract so can only be used by decended class objects</remarks>
        /// <param name="rawMessage">New value of the message</param>
        protected void Update(string rawMessage)
        {
            Update(rawMessage, DateTime.UtcNow);
        }

        /// <summary>
        /// Publishes the record without parsing it into fields. Listeners and metrics run on a pool
        /// thread, so the caller is not blocked by slow subscribers.
        /// </summary>
        protected void Update(string rawMessage, DateTime timestamp)
        {
            if (!this.MessageDefConfigModel.IsEnabled) //If the read message is disabled, we don't care about it
                return;

            // A null record becomes an empty observation instead of throwing.
            rawMessage = rawMessage ?? ""; // Ensure raw message isn't null
            // Trailing control characters such as CR/LF are stripped before storing, but metrics
            // still count the untrimmed length.
            this.CurrentValue = new MessageObservation(this.MsgSourceID, timestamp, rawMessage.TrimEnd(VALID_CONTROL_CHARS), decimal.MinusOne); // TrimEnd(VALID_CONTROL_CHARS) - trims ASCII codes 0 - 31 from the message end characters
            // Listeners get a copy, so a later Update replacing CurrentValue cannot change what
            // they are handling.
            MessageObservation cloneOfCurrentValue = (MessageObservation)this.CurrentValue.Clone();  // for thread safety
            Task.Run(() =>
            {
                if(MessageUpdated != null)
                {
                    MessageUpdated(this, cloneOfCurrentValue);
                }

                Metrics.AddMessage(rawMessage);
            });
        }

        /// <summary>
        /// Updates the value and timestamp of the message
        /// </summary>
        /// <remarks>Used by composition classes, that is this is Abstract so can only be used by decended class objects</remarks>
        /// <param name="rawMessage">New value of the message</param>
        protected void Update(string rawMessage, DateTime timestamp, decimal messageId)
        {
            if (!this.MessageDefConfigModel.IsEnabled)  //If the read message is disabled, we don't care about it
                return;

            rawMessage = rawMessage ?? ""; // Ensure raw message isn't null
            this.CurrentValue = new MessageObservation(this.MsgSourceID, timestamp, rawMessage.TrimEnd(VALID_CONTROL_CHARS), messageId); // TrimEnd(VALID_CONTROL_CHARS) - trims ASCII codes 0 - 31 from the message end characters
            
            MessageObservation cloneOfCurrentValue = (MessageObservation)this.CurrentValue.Clone();  // for thread safety

            // Parsing runs synchronously on the caller's thread. Data field values are therefore
            // current before the MessageUpdated event is raised.
            Observation[] data = Parser.Parse(cloneOfCurrentValue);

            if(data.Length > 0)
            {
                foreach(IDataField curRequiredDF in this.DataFields)
                {
                    // Matches observations to fields by configuration id. Fields with no matching
                    // observation keep their previous value.
                    Observation newObservation = data.FirstOrDefault(curObs => curObs.Source.Id == curRequiredDF.DetailedConfiguration.ID);

                    if (newObservation != null)
                    {
                        curRequiredDF.CurrentValue = newObservation;
                    }
                }
            }

            Metrics.AddMessage(rawMessage);

            Task.Run(() =>
            {
                if(MessageUpdated != null)
                {
                    MessageUpdated(this, cloneOfCurrentValue);
                }
                else
                {
                    _logger.Warn("Message doesn't have listener in OutputManager!");
                }
            });
        }
        #endregion

        #region IDataFieldFinder
        /// <summary>
        /// Creates data fields lazily. The first request for a configured field id builds it and
        /// caches it, and later requests return that same instance. Unknown ids return null.
        /// </summary>
        public IDataField FindDataField(Guid id)
        {
            if (this.DataFields == null)
            {
                this.DataFields = new List<IDataField>();
            }

            IDataField foundDataField = this.DataFields.FirstOrDefault(curDF => curDF.DetailedConfiguration.ID == id);

            if(foundDataField != null)
            {
                return foundDataField;
            }
            else
            {
                DataFieldDefinitionModel curDFDModel = this.MessageDefConfigModel.DataFieldDefinitions.FirstOrDefault(curDFD => curDFD.ID == id);

                if(curDFDModel == null)
                {
                    return null;
                }
                else
                {
                    IDataField newDataField = DataFieldFactory.GenerateDataField(curDFDModel, this);
                    this.DataFields.Add(newDataField);
                    return newDataField;
                }
            }
        }
        #endregion

        /// <summary>
        /// Vitural method used to determine whether or not each specific message type should be processed by this message definition object. Can return multiple matches (1-inf) on a single use.
        /// </summary>
        /// <param name="input">A string representing the data received</param>
        public virtual bool IsDefinedByThisMsgDef(string input, out int countMatchedMessages)
        {
            countMatchedMessages = 1;
            return true;
        }

        /// <summary>
        /// Virtual method used to determine whether or not each specific message type should be processed by this message definition object. This only returns true or false.
        /// </summary>
        public virtual bool IsDefinedByThisMsgDef(string input)
        {
            return true;
        }

        /// <summary>
        /// Virtual method determine whether or not each specific message type should be processed by this message definition object, as well as indicates where in the input string the message starts.
        /// </summary>
        public virtual bool IsDefinedByThisMsgDef(string input, out int startIndex, out int countMatchedMessages)
        {
            // -1 tells callers that no start position was found, so the record is taken from the
            // start of the buffer.
            startIndex = -1;

            return this.IsDefinedByThisMsgDef(input, out countMatchedMessages);
        }

        public virtual bool IsDefinedByThisMsgDef(byte[] input, out int countMatchedMessages)
        {
            countMatchedMessages = 1;
            return true;
        }
        
        /// <summary>
        /// Method is used to "serve" a piece of data to the data definition object, if it decides the data field is its responsition to manage the data. This varies from IsAssignedBy by
        /// Message Definition Objects because while IsAssignedBy was used to target that data to this data definition object, it doesn't actually process it until it is asked to.
        /// </summary>
        public virtual bool ProcessMessage(ref string incomingData, DateTime timestamp, bool conductAssignmentTests = false)
        {
            lock (this._lock)
            {
                if (conductAssignmentTests && !this.IsDefinedByThisMsgDef(incomingData, out int countMatchedMessages))
                {
                    return false;
                }
                int indexOfTerminationChar = incomingData.IndexOf(this.TerminationCharacter);
                                                                                                
                if (indexOfTerminationChar > -1 || incomingData.Length >= this.MaxRecordSize)  // if we found a termination character or we know this is a fixed length record, and we've collected enough data already
                {
                    string newMessage = "";
                    if (indexOfTerminationChar > -1)    // if we found a termination character
                    {
                        newMessage = incomingData.Substring(0, indexOfTerminationChar);
                        // Removing one past the terminator drops the terminator itself. For
                        // "A,1\nB" the record is "A,1" and "B" stays in the buffer.
                        incomingData = incomingData.Remove(0, indexOfTerminationChar + 1);
                    }
                    else
                    {
                        // A fixed record with no terminator takes MaxRecordSize characters, and
                        // the rest stays in the buffer.
                        newMessage = incomingData.Substring(0, this.MaxRecordSize);
                        incomingData = incomingData.Remove(0, this.MaxRecordSize);
                    }

                    this.Update(newMessage, timestamp);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same framing as above, but the record goes through the parsing Update, which carries the
        /// message id.
        /// </summary>
        public virtual bool ProcessMessage(ref string incomingData, DateTime timestamp, decimal messageId, bool conductAssignmentTests = false)
        {
            lock (this._lock)
            {
                if (conductAssignmentTests && !this.IsDefinedByThisMsgDef(incomingData, out int countMatchedMessages))
                {
                    return false;
                }

                int indexOfTerminationChar = incomingData.IndexOf(this.TerminationCharacter);

                if (indexOfTerminationChar > -1 || incomingData.Length >= this.MaxRecordSize)   // if we found a termination character or we know this is a fixed length record, and we've collected enough data already
                {
                    string newMessage = "";
                    if (indexOfTerminationChar > -1)    // if we found a termination character
                    {
                        newMessage = incomingData.Substring(0, indexOfTerminationChar);
                        incomingData = incomingData.Remove(0, indexOfTerminationChar + 1);
                    }
                    else
                    {
                        newMessage = incomingData.Substring(0, this.MaxRecordSize);
                        incomingData = incomingData.Remove(0, this.MaxRecordSize);
                    }

                    this.Update(newMessage, timestamp, messageId);
                    return true;
                }
            }

            return false;
        }

        #region Message Create/Destruct
        /// <summary>
        /// Method used to assign the message data object, by parsing the incoming configuration model into a message definition model
        /// </summary>
        protected virtual void SetupMessage()
        {
            // The source id must be set before any Update, because every observation is stamped
            // with it.
            this.MsgSourceID = SourceIdFactory.Message(this.MessageDefConfigModel);
            this.Parser = MessageParser.Create(this.MessageDefConfigModel);
        }

        /// <summary>
        /// Standard Dispose method to fulfill the IDisposible requirements
        /// </summary>
        public void Dispose()
        {
            // Only logs when subscribers remain. It does not detach them.
            if(MessageUpdated != null)
            {
                this._logger.Warn("Message still has at least one object listening for new data! " + this.DetailedConfiguration.Name);
            }
        }
        #endregion Message Create/Destruct
    }
}
