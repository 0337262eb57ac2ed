using NLog;
using System;
using System.Text;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Container class used to store several metrics about the incoming data associated with a DataMessage. Metrics include: Number of messages seen (since the last reset), amount of data seen (since the last reset),
    /// and the verbosity rating (amount of data seen/amount of time elapsed between last reset and now).
    /// </summary>
    public class DataMetrics
    {
        /// <summary>
        /// Messages seen since the last reset
        /// </summary>
        public ulong MessageCount { get { lock (this._lock) { return this._messageCount; } } internal set { lock (this._lock) { this._messageCount = value; } } }

        /// <summary>
        /// Amount of data in bytes received since the last reset
        /// </summary>
        public ulong AmountOfDataReceived { get { lock (this._lock) { return this._amountOfDataReceived; } } internal set { lock (this._lock) { this._amountOfDataReceived = value; } } }

        /// <summary>
        /// Verbosity rating (amount of data seen/amount of time elapsed between last reset and now). Not to be used with extremely fast input streams, as it will be inaccurate due to integer truncation. Used a Ulong primarily to prevent negative values.
        /// </summary>
        public ulong VerbosityRating { get { lock (this._lock) { return this._verbosityRating; } } internal set { lock (this._lock) { this._verbosityRating = value; } } }

        /// <summary>
        /// The start of message processing
        /// </summary>
        public DateTime ProcessingStartTime { get { lock (this._lock) { return this._processingStartTime; } } internal set { lock (this._lock) { this._processingStartTime = value; } } }

        /// <summary>
        /// Counters are read and written under _lock through the properties. Reset writes the
        /// fields directly instead.
        /// </summary>
        private Logger _logger = LogManager.GetCurrentClassLogger();

        private object _lock = new object();

        #region Private Metric Members
        private ulong _messageCount;
        private ulong _amountOfDataReceived;
        private ulong _verbosityRating;
        private DateTime _processingStartTime;
        #endregion Private Metric Members

        /// <summary>
        /// Default constructor, which initializes all metrics to zero
        /// </summary>
        public DataMetrics()
        {
            this.MessageCount = 0;
            this.AmountOfDataReceived = 0;
            this.VerbosityRating = 0;
            this.ProcessingStartTime = DateTime.MinValue;
        }

        /// <summary>
        /// Used internally to update any metrics when a message is received
        /// </summary>
        /// <param name="rawMessage">The message received, generally this is the pre-parsed data message (i.e. output message)</param>
        internal void AddMessage(string rawMessage)
        {
            // Counts ASCII bytes, where each non-ASCII char counts as one byte.
            this.AmountOfDataReceived += Convert.ToUInt64(Encoding.ASCII.GetByteCount(rawMessage));
            this.MessageCount++;

            if(this.ProcessingStartTime == DateTime.MinValue)
            {
                this.ProcessingStartTime = DateTime.UtcNow;
            }

            // Pins the rating at maximum once the byte total reaches exactly ulong.MaxValue.
            if (this.AmountOfDataReceived == ulong.MaxValue)
            {
                this.VerbosityRating = ulong.MaxValue;
            }
            else
            {
                double numOfSeconds = (DateTime.UtcNow - this.ProcessingStartTime).TotalSeconds;
                if (numOfSeconds > 0)
                {
                    // Rounds to whole seconds. Under half a second rounds to 0 and the rating is
                    // left unchanged. 1200 bytes over 2.6 s gives 3 s, so the rating is 400.
                    ulong trueNumOfSeconds = Convert.ToUInt64(numOfSeconds);
                    if (trueNumOfSeconds != 0)
                    {
                        this.VerbosityRating = this.AmountOfDataReceived / trueNumOfSeconds;
                    }
                }
                else
                {
                    this._logger.Warn("Invalid proccessing time metric found!");
                }
            }
        }

        /// <summary>
        /// Method provided to reset all metrics and set the new processing start time (useful after pauses)
        /// </summary>
        public void Reset()
        {
            this._amountOfDataReceived = 0;
            this._messageCount = 0;
            this._verbosityRating = 0;
            this._processingStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Overridden ToString method provides a convenience method for seeing the metrics in String format
        /// </summary>
        public override string ToString()
        {
            return $"Message Count: {this.MessageCount}   Verbosity: {this.VerbosityRating}   Amount Of Data: {this.AmountOfDataReceived}";
        }
    }
}
