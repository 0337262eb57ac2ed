/*
 * Abstract base for listeners that watch one message interface and leave the actual detection to
 * subclasses through detectAsync. ListenAsync refuses to start while IsListening is true.
 * Otherwise it sets the flags, awaits detectAsync, and in its finally block clears both flags and
 * turns detecting off on the interface. StopListener sets _stopListening and then blocks until
 * IsListening drops, so it returns only after a running ListenAsync has reached its finally block.
 * OpenState and IsListening are read and written under _locker. isValidData gives subclasses a
 * text filter for received data.
 */
#region Using/Imports

using NLog;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#endregion Using/Imports

namespace CALLAREL.AutoDetect
{
    abstract class MessageListener : IMessageListener, System.IDisposable
    {
        protected readonly object _locker = new object();

        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected OpenStates _currentOpenState = OpenStates.Closed;
        protected bool _isListening = false;
        /// <summary>
        /// Stop request flag, set by StopListener and cleared by ListenAsync both before and after
        /// detectAsync runs. It is not guarded by _locker, unlike the fields behind OpenState and
        /// IsListening.
        /// </summary>
        protected bool _stopListening = false;
        /// <summary>
        /// Matches a single character that is printable ASCII from space to DEL, or a tab, LF or
        /// CR. isValidData counts the matches against the string length.
        /// </summary>
        protected readonly Regex _validAsciiRegex = new Regex(@"([\x20-\x7F]|\x09|\x0A|\x0D)");
        protected IMessageInterface _thisMessageInterface;

        protected readonly string _typeName;

        protected ReferenceModel _reference;

        public MessageListener(IMessageInterface messageInterface)
        {
            // Log lines carry the concrete subclass name, because GetType is evaluated on the
            // derived object.
            this._typeName = GetType().Name;
            this._thisMessageInterface = messageInterface;
            this._reference = ReferenceModel.Instance;
            this.DetectedMessages = new List<MessageInterfaceMessage>();
        }

        /// <summary>
        /// Gets/Sets the open state of the listener's message interface.
        /// </summary>
        public OpenStates OpenState
        {
            get { lock (_locker) { return this._currentOpenState; } }
            set { lock (_locker) { this._currentOpenState = value; } }
        }
        /// <summary>
        /// IsListening is true while the listener is listening for messages on its interface.
        /// </summary>
        public bool IsListening { get { lock (_locker) { return this._isListening; } } protected set { lock (_locker) { this._isListening = value; } } }
        /// <summary>
        /// Gets the message interface being monitored for detection.
        /// </summary>
        public virtual IMessageInterface MessageInterface { get { return _thisMessageInterface; } }

        public List<MessageInterfaceMessage> DetectedMessages { get; set; }

        /// <summary>
        /// Requests that the port detection be stopped.
        /// </summary>
        public void StopListener()
        {
            _logger.Trace($"{this._typeName}: Listener on {this._thisMessageInterface.Name} requested to stop.");
            this._stopListening = true;

            // Polls every 10 ms on the caller's thread and waits as long as detection keeps
            // running. If no listen is in progress, the loop exits at once.
            while (this.IsListening)
                Task.Delay(10).Wait();

            // Runs even when no listen was in progress, so the interface is always left with
            // detecting off.
            this.MessageInterface.SetIsDetectingOff();

            _logger.Info($"{this._typeName}: Listener on {this._thisMessageInterface.Name} stopped as requested.");
        }

        public async Task ListenAsync(bool commonSettingsOnly)
        {
            _logger.Trace($"{this._typeName}: Listening for messages on {this._thisMessageInterface.Name}");

            // A second call made while one is running returns immediately and does not wait for
            // the first.
            if (this.IsListening)
            {
                _logger.Info($"{_typeName}: ListenAsync called on {this._thisMessageInterface.Name} while listening is underway on the interface.  Disregarding.");
                return;
            }
            try
            {
                this.IsListening = true;
                this._stopListening = false;

                await this.detectAsync(commonSettingsOnly);

            }
            catch (System.OperationCanceledException cex)
            {
                // Cancellation is logged and swallowed, so the awaiting caller sees normal
                // completion.
                _logger.Info(cex,$"{_typeName}: Detection on {this._thisMessageInterface.Name} canceled.");
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, $"{this._typeName}: Error encountered during the detection process on {this._thisMessageInterface.Name}");
                // Any other error is logged and rethrown to the awaiting caller after the finally
                // block has reset the state.
                throw ex;
            }
            finally
            {
                // Clearing IsListening here is what releases the wait loop in StopListener,
                // whatever way detectAsync ended.
                this._stopListening = false;
                this.IsListening = false;
                this.MessageInterface.SetIsDetectingOff();
            }
        }

        protected abstract Task detectAsync(bool commonSettingsOnly);

        /// <summary>
        /// Rejects data without a newline when one is required, and rejects data containing "??".
        /// Otherwise the data is accepted if every character matches _validAsciiRegex. For example,
        /// "ab??\n" is rejected and "ab\n" is accepted.
        /// </summary>
        protected bool isValidData(string strToCheck, bool requireNewLine)
        {
            if (requireNewLine)
            {
                // Any LF anywhere in the string satisfies this check. Data with only a CR fails
                // it.
                Regex nlRegex = new Regex("(\\n)");
                if (!nlRegex.IsMatch(strToCheck))
                {
                    _logger.Trace($"{_typeName}: No NewLine character found in data.  Data rejected as invalid.");
                    return false;
                }
            }

            // The backreference requires a '?' followed by another '?'. A single '?' passes, while
            // "a??b" is rejected.
            Regex blockedConsecutiveRegex = new Regex("(\\?)\\1");

            if (blockedConsecutiveRegex.IsMatch(strToCheck))
            {
                _logger.Trace($"{_typeName}: Multiple consecutive question marks found in data.  Data rejected as invalid.");
                return false;
            }

            // Accept the data if all its characters are in the valid ascii range
            if (_validAsciiRegex.Matches(strToCheck).Count == strToCheck.Length)
            {
                // For example, "ab\t\n" gives four matches for a length of four and is accepted,
                // while "aé" gives one match for a length of two and is rejected. An empty string
                // gives zero matches for a length of zero, so it is accepted when no newline is
                // required.
                return true;
            }
            
            _logger.Trace($"{_typeName}: Data includes characters outside of the valid ASCII range.  Data rejected as invalid.");
            return false;
        }

        public abstract void SetEnabledSensorInterface(SensorInterfaceModel sensorInterface);
        public abstract void Dispose();
    }
}
