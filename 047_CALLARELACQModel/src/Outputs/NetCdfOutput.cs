/*
 * Forwards logged observations to a NetCDF WCF service through a producer-consumer buffer. Open
 * creates the command client and subscribes to its channel events. Only when the channel raises
 * Opened is the background consumer task started and IsOpen set, so Write throws until then. Write
 * turns each logged, non-empty observation into a MessageContract and adds it to the shared
 * blocking buffer, and the consumer task takes items one at a time and streams them to the
 * service. Close and the Faulted handler both cancel the shared token source, which ends the
 * consumer loop.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.NetCdf.Models.WCF;
using CALLAREL.NetCdf.WCF;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.Outputs
{
    public class NetCdfOutput : IOutput
    {
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Client is static, so every instance shares it, and each call to Open replaces it for all
        /// of them.
        /// </summary>
        private static NetCdfCommandClient Client;

        /// <summary>
        /// No bounded capacity is set, so TryAdd in Write never waits for space. Items stay here
        /// until the consumer task takes them.
        /// </summary>
        private BlockingCollection<MessageContract> MessageBuffer = new BlockingCollection<MessageContract>();
        private Task AcqProcessingTask { get; set; }
        private CancellationTokenSource AcqProcessCancellationTokenSource { get; set; }

        public bool IsOpen { get; private set; }

        public bool IsLoggingOutput { get { return true; } }

        public void Open()
        {
            try
            {
                // A fresh token source is made before the client is opened, because the Opened
                // handler reads its Token to start the consumer.
                AcqProcessCancellationTokenSource = new CancellationTokenSource();

                Client = new NetCdfCommandClient();

                // The handlers are attached before Client.Open so that the Opened event, which
                // starts the consumer, is not missed.
                Client.InnerChannel.Faulted += ChannelFactory_Faulted;
                Client.InnerChannel.Opened += ChannelFactory_Opened;
                Client.InnerChannel.Closed += ChannelFactory_Closed;

                // The exceptions below are logged and not rethrown. A failed Open therefore leaves
                // IsOpen false, and later Write calls throw WriteToOutputException.
                Client.Open();
            }
            catch (TimeoutException ex)
            {
                Logger.Error("The NetCDF service operation timed out. " + ex.Message);
            }
            catch (FaultException ex)
            {
                Logger.Error("The NetCDF service fault occurred: {0}", ex.Message);
            }
            catch (CommunicationException ex)
            {
                Logger.Error("There was a communication problem. " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        private void ChannelFactory_Closed(object sender, EventArgs e)
        {
            Logger.Info("ACQ Closed Connection with NetCDF Service.");
            
        }

        /// <summary>
        /// A faulted channel cannot be closed normally, so it is aborted here and IsOpen is reset.
        /// </summary>
        private void ChannelFactory_Faulted(object sender, EventArgs e)
        {
            IsOpen = false;
            // Cancelling ends the consumer task's enumeration, so nothing more is streamed through
            // the aborted client.
            AcqProcessCancellationTokenSource?.Cancel();
            Client.Abort();
            Logger.Info("ACQ Entered a Faulted State!");
        }

        
        private void ChannelFactory_Opened(object sender, EventArgs e)
        {
            
			try
            {
            }
            catch (EndpointNotFoundException)
            {
                Logger.Info(string.Format("No Endpoint is listening at the endpoint {0}.", Client.Endpoint.Address));
                return;
            }
            catch (Exception ex)
            {
                throw new WriteToOutputException("Error initializing NetCDF Output", ex);
            }

            // IsOpen becomes true only after the consumer task has been started, so Write can only
            // buffer messages once a consumer exists to take them.
            AcqProcessingTask = Task.Run(() => ConsumerBuffer(AcqProcessCancellationTokenSource.Token));
            IsOpen = true;
            Logger.Info("ACQ Opened a connection to NetCDF Endpoint at: {0}", Client.Endpoint.Address);
        }

        public void Close()
        {
            try
            {
                // Signals the consumer task to stop. Messages still in the buffer are not streamed
                // after this.
                AcqProcessCancellationTokenSource?.Cancel();
                // Only an opened or faulted client is closed and released. In any other state,
                // Client and IsOpen are left as they are.
                if (Client.State == CommunicationState.Opened || Client.State == CommunicationState.Faulted)
                {
                   Client.Close();
                   Client = null;
                   IsOpen = false;
                }

              
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error closing NetCDF Output!");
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
            // A null message or an empty value is logged at debug level and dropped, even when the
            // output is closed.
            if (message == null || string.IsNullOrEmpty(message.AsValueString))
            {
                Logger.Debug("The message is null or has an empty DataValue.");
            }

            else
            {
                if (!IsOpen)
                    throw new WriteToOutputException(
                        $"NetCDF connection is not open. Unable to write message from {message.Source.Id}.  DATA: {message.Value}");

                
                // Only messages whose configuration is a MessageDefinitionModel marked IsLogged
                // are buffered. All others are dropped without a log entry.
                var messageDefinition = cfg.DetailedConfiguration as MessageDefinitionModel;
                if (messageDefinition != null && messageDefinition.IsLogged)
                {
                    var mesgData = new MessageContract
                    {
                        MessageId = (int)message.Source.SourceType,
                        MessageDefinitionId = message.Source.Id,
                        MessageValue = message.AsValueString ,
                        Timestamp = message.Timestamp
                };
                    if (MessageBuffer.TryAdd(mesgData))
                    {
                        Logger.Info($"Added {mesgData} to Buffering Queue.");
                    }
                }
            }
        }
        /// <summary>
        /// Blocks on the buffer until it is marked complete or the token is cancelled.
        /// </summary>
        private void ConsumerBuffer(CancellationToken ct)
        {
            try
            {
                int counter = 0;

                // GetConsumingEnumerable(ct) blocks while the buffer is empty and throws
                // OperationCanceledException once the token is cancelled. The outer catch turns
                // that into an info log.
                foreach (MessageContract message in MessageBuffer.GetConsumingEnumerable(ct))
                {
                    // Checked for each item as well, so a cancellation noticed after an item is
                    // taken stops the loop before that item is sent.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    Logger.Trace($"ACQ Outgoing Buffer Count: {MessageBuffer.Count} Item #:{counter++}");

                    try
                    {
                        // A false return, a timeout or a communication exception is only logged.
                        // The message is not put back and the loop moves on to the next one.
                        var tmp = Client.StreamObservation(message);
                        if (!tmp) Logger.Error("The NetCDF service failed to enqueue this message.");
                    }
                    catch (TimeoutException ex)
                    {
                        Logger.Error("The NetCDF service operation timed out. " + ex.Message);
                    }
                    catch (CommunicationException ex)
                    {
                        Logger.Error("There was a communication problem. " + ex.Message);
                    }

                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Taking canceled.");
            }
            Logger.Info("No more items to take.");
        }
        /// <summary>
        /// Configuration changes have no effect on this output.
        /// </summary>
        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
        }

        public void StopLogging()
        {
            // IsLoggingOutput is always true here, so StopLogging always closes the connection.
            if (IsLoggingOutput) Close();
        }

        public void Dispose()
        {
            // Only closes when IsOpen is true, so a client whose channel never raised Opened is
            // not closed here.
            if (IsOpen) Close();

        }

    }

   

}
