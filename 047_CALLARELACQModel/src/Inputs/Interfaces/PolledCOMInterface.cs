/*
 * Polls a serial instrument on a timer instead of reading it with a free-running worker. The
 * constructor builds one MessagePoll per message, keyed by QueueOrder. On each timer tick every
 * prompt is sent in key order, and each poll gets a bounded slice of the polling period to finish.
 * It shares SerialIO and _cancelSource with COMInterface, and _pollInProgress keeps ticks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs.SerialIO;
using CALLAREL.ACQModel.Messages;
using Timer = System.Timers.Timer;

namespace CALLAREL.ACQModel.Inputs.Interfaces
{
    public class PolledCOMInterface : COMInterface
    {
        /// <summary>
        /// Created on each start and disposed and set to null on stop.
        /// </summary>
        Timer _pollingTimer = null;
        /// <summary>
        /// Keyed by QueueOrder, which is the order prompts are sent in on each tick.
        /// </summary>
        Dictionary<int, MessagePoll> _messagePolls = null;
        /// <summary>
        /// 0 when idle and 1 while a tick is polling. It is changed only through Interlocked.
        /// </summary>
        int _pollInProgress = 0;

        #region ctor*

        public PolledCOMInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel)
            : base(dataSink, cfgModel)
        {

            this._messagePolls = new Dictionary<int, MessagePoll>();

            // Cast throws InvalidCastException if any message is not an IPolledMessage.
            // Dictionary.Add throws ArgumentException if two messages share a QueueOrder.
            foreach (IPolledMessage m in this.Messages.Values.Cast<IPolledMessage>().OrderBy(m => m.QueueOrder))
            {
                this._messagePolls.Add(m.QueueOrder, new MessagePoll(m, this.Config.ComPort, this._logger));
            }
        }

        /// <summary>
        /// In seconds, since startProcessingData and the timeout arithmetic both scale it by 1000.
        /// It is -1 when the configuration is not a PolledComInterfaceModel.
        /// </summary>
        public int PollingRate { get { return Config is PolledComInterfaceModel ? (Config as PolledComInterfaceModel).PollingRate : -1;  } }

        #endregion ctor*

        #region Overrides

        /// <summary>
        /// Replaces the base worker task entirely; no processIncomingData task runs for polled
        /// ports. A PollingRate of -1 gives a negative interval, and the Timer constructor then
        /// throws ArgumentException into Open's catch.
        /// </summary>
        protected override void startProcessingData()
        {
            // For example, a PollingRate of 10 gives a 10000 ms interval; AutoReset fires it again
            // on schedule, and a tick that finds the previous one still polling returns at once.
            _pollingTimer = new Timer(TimeSpan.FromSeconds(this.PollingRate).TotalMilliseconds);
            _pollingTimer.Elapsed += _pollingTimer_Elapsed;
            _pollingTimer.AutoReset = true;

            _pollingTimer.Start();
        }

        protected override void stopProcessingData()
        {
            try
            {
                if (_cancelSource != null && !_cancelSource.IsCancellationRequested)
                    _cancelSource.Cancel(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Thread processing COM interface data cancellation successful.");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error canceling worker thread processing COM interface data!");
            }

            try
            {
                if (_pollingTimer != null)
                {
                    // The handler is detached before Stop so no new ticks reach it while the timer
                    // is torn down.
                    _pollingTimer.Elapsed -= _pollingTimer_Elapsed;
                    _pollingTimer.Stop();
                    _pollingTimer.Dispose();
                }
            }
            catch (AggregateException ae)
            {
                foreach (Exception ie in ae.InnerExceptions)
                {
                    _logger.Error(ae, "Error canceling timer thread processing Polled COM interface data!");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error canceling timer thread processing Polled COM interface data!");
            }
            finally
            {
                // wait for anything that is set to being polled to complete - the metsat device can have low redundancy regarding this portion...
                System.Threading.Thread.Sleep(500);

                if (_cancelSource != null)
                    _cancelSource.Dispose();

                _cancelSource = null;
                _pollingTimer = null;
            }
        }

        #endregion Overrides

        #region Processing

        #region Thread handling

        // Currently - poll will never be initialized again until this is complete or for some reason is still processing!
        private void _pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks that arrive after Close has cancelled or cleared the source do nothing.
            if (_cancelSource == null || _cancelSource.IsCancellationRequested)
                return;

            // Sets the flag to 1 only if it was 0. A nonzero return means another tick is still
            // polling, so this one is skipped.
            if (Interlocked.CompareExchange(ref _pollInProgress, 1, 0) != 0)
                return;

            try
            {
            foreach (var msgPoll in this._messagePolls.OrderBy(m => m.Key))
            {
                // A per-message timeout source. It is cancelled when this message's time slice
                // runs out, and Poll checks it in its read loop.
                var timeoutToken = new CancellationTokenSource();
                var pollTask = Task.Run(() =>
                {
                    // Poll runs on a pool thread so this handler can bound how long it waits for
                    // the reply.
                    msgPoll.Value.Poll(this.SerialIO, this._cancelSource, timeoutToken);
                });

                try
                {
                    // timebound task to ensure it completes before polling again...
                    int timeoutDuration = (this.PollingRate * 1000) / this._messagePolls.Count - 250;
                    // Integer arithmetic with a 250 ms floor. For example, PollingRate 10 with 4
                    // messages gives 10000/4 - 250 = 2250 ms, while PollingRate 1 with 4 messages
                    // gives 0, which is raised to 250.
                    if (timeoutDuration < 250) timeoutDuration = 250;
                    // The wait also observes the shared token, so a Close during the wait throws
                    // OperationCanceledException, which is swallowed below.
                    bool finished = pollTask.Wait(timeoutDuration, this._cancelSource.Token);

                    if (!finished)
                    {
                        // After a timeout the loop moves on to the next message without waiting
                        // any longer for this poll task.
                        timeoutToken.Cancel();  // should cancel the loop internall in the MessagePoll procedure and return... 
                        _logger.Error($"Polling incomplete:  Poll interval elapsed while prior poll was still processing on COM{this.Config.ComPort}, polled queue order {msgPoll.Key}");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ee)
                {
                    _logger.Error(ee, $"Error processing Polled COM data on COM{this.Config.ComPort} polled queue order {msgPoll.Key}!");
                }
            }
            }
            finally
            {
                // Reset in finally so an exception cannot leave later ticks skipped for good.
                Interlocked.Exchange(ref _pollInProgress, 0);
            }
        }

        #endregion Thread handling

        #endregion Processing
    }
}
