using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using CALLAREL.ACQModel.Messages;
using CALLAREL.Common.Enums;
using CALLAREL.IO;

namespace CALLAREL.ACQModel.Inputs.SerialIO
{
    /// <summary>
    /// Class handles sending the poll query/prompt over the serial interface and recording the result
    /// using the instances of IPolledMessage linked to it via the COMSensor.
    /// </summary>
    internal class MessagePoll
    {
        /// <summary>
        /// Sends one polled message's prompt and feeds the replies to that message's parser until
        /// it finishes, a timeout occurs or the poll is cancelled.
        /// </summary>
        private IPolledMessage _message = null;
        private int _comPort = 0;
        private Logger _logger = null;
        /// <summary>
        /// Caches the converted prompt after the first conversion; the prompt text is not checked
        /// again after that.
        /// </summary>
        private string _convertedPrompt = null;

        private object _lock = new object();

        internal MessagePoll(IPolledMessage message, int comPort, Logger logger)
        {
            _message = message;
            _comPort = comPort;
            _logger = logger;
        }

        /// <summary>
        /// readWriteCancelSource is the interface-wide stop; taskTimeoutToken is cancelled by the
        /// timer when this poll's time slot ends.
        /// </summary>
        internal void Poll(dotNETSerial serialIO, CancellationTokenSource readWriteCancelSource, CancellationTokenSource taskTimeoutToken)
        {
            try
            {
                // even though this code is called from a task, it can still hit this poll procedure again while it is still processing requests from a prior instance of polling
                // for this instance.  The logic to handle this is wherein the poll is executed on a separate thread, so while it can reach this instance of poll procedure
                // the actual polling (writing and reading to port) will be blocked and able to abort if cancellation takes place/another poll procedure is initiated
                // The lock on this prevents moving to the write/read operations while the outer poll is still processing reads
                lock (_lock)
                {
                    string data = "";
                    Encoding strEnc = Encoding.ASCII;

                    // Checked inside the lock, because a poll can wait on the lock until its slot
                    // has already expired.
                    if (readWriteCancelSource == null || readWriteCancelSource.IsCancellationRequested || taskTimeoutToken == null || taskTimeoutToken.IsCancellationRequested)
                        return;

                    // A null or blank prompt converts to null, so WriteLine sends only the
                    // newline.
                    serialIO.WriteLine(convertPromptControlChars(_message.Prompt));


                    DateTime? receiptTimestamp = null;
                    bool messageFinished = false;
                    
                    while (readWriteCancelSource != null && !readWriteCancelSource.IsCancellationRequested && taskTimeoutToken != null && !taskTimeoutToken.IsCancellationRequested && !messageFinished)
                    {
                        try
                        {
                            // GetData blocks until data arrives or the timeout token fires; a
                            // fired token throws OperationCanceledException, which ends this poll
                            // quietly.
                            var readQue = new Queue<ByteBuffer>(serialIO.DataSink.GetData(taskTimeoutToken)) ;

                            // On some of the instruments that have been tested thus far, so long as < ~ 24 bytes are being sent from the instrument the data will come through
                            // as one byte buffer - likely the reason why this works!
                            while (readQue.Any())
                            {
                                var buff = readQue.Dequeue();

                                // Text builds up across chunks until ProcessMessage consumes it
                                // through the ref argument.
                                data += strEnc.GetString(buff.Buffer);

                                // handle 0 byte messages
                                if (data == "") continue;

                                // The stamp of the first chunk in a reply is kept for the whole
                                // reply, not that of the last chunk.
                                if (receiptTimestamp == null) receiptTimestamp = buff.Timestamp;
                            
                                //if not finished processing, accumlate and assign refreshTimeout, if finished, clear remainder in memory, cache refreshtimeout and set data to null - row won't be inserted since we have not bypassed insert...
                                // continue regardless of message processed, b/c if it's a partial/not finished in a single packet it shouldn't apply to the next one because it could very well be a partial of that message!
                                if ((this._message as BaseMessage).ProcessMessage(ref data, receiptTimestamp == null ? DateTime.Now : (DateTime)(receiptTimestamp), false))
                                {
                                    // This is quirky...  ProcessMessage will return true if 1) a regex match is found or 2) an error occurs parsing/spliting.  This means that
                                    // this could still be an incomplete fragment...
                                    // So the application flow for polled messages is (on sucess, return after RefreshTimeout)
                                    // poll -> 
                                    // wait for data ->
                                    // process data ->
                                    // if success OR failure, return
                                    // if incomplete, continue polling until the refresh timeout is reached
                                    //
                                    // Note:  I am assuming that if the data is found as a full response to the poll that it will come through all
                                    // at once and not in traunces - on all the tests of this that I have done so far this proved true.

                                    
                                    /*  ProcessMessage is flawed in its logic, b/c if we have more data we still want to process it in the same poll - so...process it!  If we don't
                                     *  then that's when we have a proper failure to acquire data and the poll will timeout (eventually)
                                     */
                                    if (!string.IsNullOrWhiteSpace(data))
                                    {
                                        // we have a successfully processed part of the regex that may have more data coming in which we need to process!
                                        receiptTimestamp = buff.Timestamp;
                                    }
                                    else
                                    {
                                        // else we're totally done and can get outta this method...
                                        receiptTimestamp = null;
                                        // A finished reply ends the outer loop, but chunks still
                                        // in readQue go on being appended to data for this
                                        // message.
                                        messageFinished = true;
                                    }
                                }
                                else
                                {
                                    // We do not have a complete messages, don't exit the loop, we need to continue polling until the RefreshTimeout elapses
                                    // b/c when this hits there will be no data coming in and then the ProcessMessage will throw an exception
                                    // to publish to notification alert
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, $"Error reading from polled input on (COM{_comPort}), polled queue order {this._message.QueueOrder}!");
                            // Any read error ends this poll; the next timer tick starts a new one.
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // do not log error b/c this is business as usual if the parent task is cancelled/complete before the RefreshTimeout of this poll expires...
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error processing Polled COM data on COM{this._comPort} polled queue order {this._message.QueueOrder}!");
            }
        }

        /// <summary>
        /// Prompts mark control characters as "&lt;NAME&gt;" or "&lt;number&gt;"; with this split,
        /// "AB&lt;13&gt;" gives "AB" plus the character with code 13.
        /// </summary>
        private static char[] _promptSplitter = new char[] { '<' };
        private string convertPromptControlChars(string promptAsText)
        {
            if (string.IsNullOrWhiteSpace(promptAsText))
                return null;

            if (!string.IsNullOrEmpty(_convertedPrompt))
                return _convertedPrompt;

            string newStr = "";

            try
            {
                var controllCharSplit = promptAsText.Split(_promptSplitter);

                // first item in array is the start of the string BEFORE the < in it if that exists...  Need to add that for the first instanace!
                newStr = controllCharSplit.Length == 0 ? "" : controllCharSplit[0];

                for(int i = 1; i < controllCharSplit.Length; i++)
                {
                    // "0x" is removed but the remaining digits are parsed as decimal, so "<0x13>"
                    // gives the character with code 13, not 19.
                    int closeIdx = controllCharSplit[i].IndexOf('>');
                    string literalText = closeIdx >= 0 ? controllCharSplit[i].Substring(closeIdx + 1) : "";
                    string remSplit = (closeIdx >= 0 ? controllCharSplit[i].Substring(0, closeIdx) : controllCharSplit[i]).Replace("0x", "").Replace(">", "").ToUpper().Trim();

                    // if the structure matches a correct prompt character constrol such as "<71>" then remSplit[0] will be a letter from the enum lookup collection
                    // if not it's a decimal number!
                    if (remSplit == "" || string.IsNullOrWhiteSpace(remSplit))
                    {
                        newStr += literalText;
                        continue;
                    }

                    // A leading non-digit is looked up by name in ControlCharacters; an unknown
                    // name throws, and the text converted so far is kept and cached.
                    if (!char.IsNumber(remSplit[0]))
                        newStr += ((char)(int)(Enum.Parse(typeof(ControlCharacters), remSplit))).ToString();
                    else
                        newStr += ((char)int.Parse(remSplit)).ToString();

                    newStr += literalText;
                }
            }
            catch (Exception ee)
            {
                LogManager.GetCurrentClassLogger().Error(ee, $"Error converting polled message prompt - {promptAsText} for polled message on COM{this._comPort} polled queue order {this._message.QueueOrder}");
            }

            _convertedPrompt = newStr;

            return newStr;
        }
    }
}
