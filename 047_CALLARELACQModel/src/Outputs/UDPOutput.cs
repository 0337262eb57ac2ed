using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataDisseminationModel;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.Parsing.Observations;
using System.Collections.Generic;

namespace CALLAREL.ACQModel.Outputs
{
    public class UDPOutput : IOutput
    {
        private NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by message definition ID. Entries are created on first use by getUDPOutputStream.
        /// </summary>
        private ConcurrentDictionary<Guid, UDPOutputWrapper> _udpOutputs;
        /// <summary>
        /// Set to null when the hub connection fails, which turns off dissemination from then on.
        /// </summary>
        private DataDisseminationProvider _ddProvider;

        public bool IsOpen { get; private set; }
        public bool IsLoggingOutput { get { return false; } }

        public void Open()
        {
            _udpOutputs = new ConcurrentDictionary<Guid, UDPOutputWrapper>();
            // setupDataDisseminationConnection is async void, so Open returns before the hub
            // connection completes, and IsOpen is set whatever the result.
            setupDataDisseminationConnection();
            IsOpen = true;
        }

        public void Close()
        {
            try
            {
                IsOpen = false;

                // Each wrapper is disposed in its own try, so one failure does not stop the rest
                // from closing.
                foreach (KeyValuePair<Guid, UDPOutputWrapper> entry in _udpOutputs)
                {
                    try
                    {
                        entry.Value.Dispose();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error closing UDP output for config model with ID: {0}", entry.Key.ToString());
                    }
                }
                _udpOutputs.Clear();

                _ddProvider.Cancel();
                _ddProvider.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error closing UDP Output!");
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
            if (message == null) return;

            // Only definitions marked IsRelayViaUdpBroadcast are sent. Any other configuration is
            // ignored without logging.
            var messageDefinition = cfg.DetailedConfiguration as MessageDefinitionModel;
            if (messageDefinition != null && messageDefinition.IsRelayViaUdpBroadcast)
            {
                // Whitespace-only values are skipped before the IsOpen check, so they never throw.
                if (string.IsNullOrWhiteSpace(message.Value))
                {
                    _logger.Trace("Skipping UDP transmission of empty message from: " + message.Source.Id.ToString());
                    return;
                }
       
                if (!IsOpen)
                    throw new WriteToOutputException(
                        $"UDP output is not open, unable to write message from {message.Source.Id}.  DATA: {message.Value}");

                var udpOutput = getUDPOutputStream(messageDefinition);
                if (udpOutput != null)
                {
                    // Each line is comma-separated timestamp, definition ID and value, ending in a
                    // newline. The same text is sent to the hub as Value.
                    string msg = $"{XmlHelpers.GetXmlDateTimeString(message.Timestamp)}, {messageDefinition.ID}, {message.Value}{Environment.NewLine}";

                    var rslt = udpOutput.Send(msg);

                    // On failure the message is sent up to two more times, three attempts in all,
                    // stopping at the first success.
                    if (!rslt) // try resending message with broadcast port up to 2x
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            if (udpOutput.Send(msg)) { break; }
                        }
                    }

                    // data dissemination
                    if (rslt && _ddProvider != null && _ddProvider.IsConnected())
                    {
                        // The returned task is not awaited, so hub delivery does not hold up
                        // Write.
                        _ddProvider.SendACQUDPBroadcastModelUpdateAsync(new ACQUDPBroadcastModel()
                        {
                            DisplayName = messageDefinition.DisplayName,
                            MessageID = messageDefinition.ID,
                            Port = (int)messageDefinition.UdpBroadcastPortNo,
                            Timestamp = message.Timestamp,
                            Value = msg
                        });
                    }
                }
            }
        }

        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
            // Only definitions listed as breaking are removed. The next Write for that ID builds a
            // new wrapper from the current configuration.
            foreach (Guid messageDefID in e.Breaking)
            {
                if (_udpOutputs.ContainsKey(messageDefID))
                {
                    UDPOutputWrapper ignoredReturn;
                    _udpOutputs.TryRemove(messageDefID, out ignoredReturn);

                    ignoredReturn.Dispose();
                }
            }
        }
        public void StopLogging()
        {
            if (IsLoggingOutput) Close();
        }
        private UDPOutputWrapper getUDPOutputStream(IConfigModel cfg)
        {
            try
            {
                UDPOutputWrapper udpOutput;
                // Wrappers are built on first use for each definition ID and reused after that.
                if (!_udpOutputs.TryGetValue(cfg.ID, out udpOutput))
                {
                    udpOutput = new UDPOutputWrapper() { ConfigInformation = cfg, CreationTime = DateTime.UtcNow };
                    _udpOutputs.TryAdd(cfg.ID, udpOutput);
                }
                return udpOutput;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error generating wrapper around UDP output stream for ID: {0}", cfg.ID);
                return null;
            }
        }
        /// <summary>
        /// The continuation logs a failed connection and clears _ddProvider, so Write skips
        /// dissemination. A successful connect leaves the provider in place.
        /// </summary>
        private async void setupDataDisseminationConnection()
        {
            _ddProvider = new DataDisseminationProvider("ACQ.UDPoutput", ConfigurationManager.AppSettings["ACQ.HubBaseUrl"], "DataDisseminationHub");
            await _ddProvider.Connect().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                    _ddProvider = null;
                }
                else _logger.Debug("Connected to Data Dissemination Hub");
            });
        }

        public void Dispose()
        {
            if (IsOpen) Close();

            // Both fields are cleared after Close, so Open must run again before this output can
            // be used.
            _udpOutputs = null;
            _ddProvider = null;
        }

        /// <summary>
        /// Owns one UdpClient for one message definition. The client is built when
        /// ConfigInformation is set and released by Dispose.
        /// </summary>
        private class UDPOutputWrapper : IDisposable
        {
            private object lockObj = new object();
            private NLog.Logger _logger = LogManager.GetCurrentClassLogger();

            private IConfigModel _configInformation;
            public IConfigModel ConfigInformation
            {
                get { return _configInformation; }
                set
                {
                    // Assigning the same reference again keeps the existing client.
                    if (_configInformation == value) return;

                    // Any old client is released first. If the new value is not a valid
                    // definition, the wrapper ends up with no client and Send returns false.
                    if (_udpClient != null) this.Dispose();

                    _udpClient = null;
                    _configInformation = null;

                    var def = value as MessageDefinitionModel;
                    if (def != null)
                    {
                        _configInformation = def; // only set this IF the data is valid

                        if (def.IsRelayViaUdpBroadcast)
                        {
                            lock (lockObj)
                            {
                                // Without a broadcast port, Int32.MinValue is passed, and the
                                // IPEndPoint constructor throws ArgumentOutOfRangeException. That
                                // exception leaves the setter, and getUDPOutputStream catches it
                                // and returns null, so Write sends nothing.
                                _ip = new IPEndPoint(IPAddress.Parse("255.255.255.255"),
                                    def.UdpBroadcastPortNo != null ? (int)def.UdpBroadcastPortNo : Int32.MinValue);
                                _udpClient = new UdpClient();
                                _udpClient.EnableBroadcast = true;
                            }
                        }
                        else
                        {
                            _ip = null;
                        }
                    }
                    else
                    {
                        _logger.Error("Invalid message definition model passed to a UDP Output: {0}", value.ID);
                    }
                }
            }

            public DateTime CreationTime { get; set; }

            private UdpClient _udpClient { get; set; }
            private IPEndPoint _ip { get; set; }

            public bool Send(string msg)
            {
                try
                {
                    // A wrapper without a client (invalid or non-broadcast definition, or after
                    // Dispose) reports failure without throwing.
                    if (_udpClient == null) return false;

                    // The text is encoded as UTF-8 and sent to the stored broadcast endpoint.
                    var msgBytes = Encoding.UTF8.GetBytes(msg);
                    var bytesSent = _udpClient.Send(msgBytes, msgBytes.Length, _ip);

                    if (bytesSent <= 0 && msgBytes.Length > 0) return false;

                    _logger.Trace("Sent (UDP Broadcast): {0} ", msg.TrimEnd());

                    return true;
                }
                catch
                {
                    //ignore udp broadcast errors
                }
                // Swallowed socket errors end up here as false, which Write uses to decide whether
                // to retry.
                return false;
            }

            public void Dispose()
            {
                // The same lock guards client creation in the ConfigInformation setter, so
                // disposal and creation do not interleave.
                lock (lockObj)
                {
                    if (_udpClient != null)
                    {
                        try
                        {
                            _udpClient.Close();
                            _udpClient.Dispose();
                        }
                        catch { }
                        finally
                        {
                            // Cleared in finally, so Send sees no client even if Close or Dispose
                            // threw.
                            _udpClient = null;
                        }
                    }
                }
            }
        }
    }
}
