/*
 * Writes each custom message to a COM port, coordinating with an auto-detection service so the
 * port is not shared. Open first closes any existing port, asks the service to stop detection and
 * lock the port for this template ID, then builds and opens the serial wrapper. Close disposes the
 * wrapper and its data sink and then marks the port unlocked for this template. Send writes only
 * while a port is open, and it logs failures without reopening.
 */
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs.Interfaces;
using CALLAREL.ACQModel.Inputs.SerialIO;
using CALLAREL.AutoDetect.WCF;
using CALLAREL.IO;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.IO.Ports;
using System.ServiceModel;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class SerialOutput : BaseOutput
    {
        #region Fields

        /// <summary>
        /// Null whenever the port is closed or failed to open; Send checks it alongside IsOpen.
        /// </summary>
        private dotNETSerial _serialIO;

        #endregion Fields

        #region Properties

        public COMCustomMessageOutput OutputRef { get; private set; }

        #endregion Properties

        #region Constructors

        public SerialOutput(Guid cmID, COMCustomMessageOutput outputRef) : base(cmID)
        {
            OutputRef = outputRef;
        }

        #endregion Constructors

        #region Methods

        public override void Open()
        {
            try
            {
                Close();

                // This must come before the port is opened. Any failure inside it is logged there
                // and never stops the open attempt.
                stopAutoDetectAndLockPort();

                // A fresh sink is created for each open, and Close disposes it if it is
                // IDisposable. Handshaking is always off.
                _serialIO = new dotNETSerial(new BlockingInterfaceDataSink<ByteBuffer>(), COMInterface.PortName(OutputRef.Port),
                OutputRef.BaudRate, OutputRef.DataBits, OutputRef.Parity, OutputRef.StopBits, Handshake.None);
                _serialIO.Open();
                IsOpen = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered trying to open COM: {0}", OutputRef.Port);
                // Close resets the wrapper to null, clears IsOpen and unlocks the port, so a
                // failed open leaves nothing locked.
                Close();
            }

        }

        /// <summary>
        /// Gracefully closes the serial port.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (_serialIO != null)
                {
                    if (_serialIO.DataSink is IDisposable)
                        ((IDisposable)_serialIO.DataSink).Dispose();
                    _serialIO.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing of serial port!");
            }
            finally
            {
                _serialIO = null;
                IsOpen = false;
            }

            // This runs after the try/finally even when disposal throws, so the Close at the start
            // of Open also clears any lock left by an earlier open.
            Disseminator.DetectedMessageRepo.SetPortUnlockedByTemplate(ID);
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            if (_serialIO != null && IsOpen)
            {
                try
                {
                    _serialIO.Write(msg);
                    base.Send(msg, isDirty);
                }
                catch (Exception ex)
                {
                    // A failed write is logged with the message text and dropped. base.Send is
                    // skipped, so LastMsgValue still holds the last successful write.
                    _logger.Error(ex, "Error writing message to COM{0}: {1}", OutputRef.Port, msg);
                }
            }
        }

        private void stopAutoDetectAndLockPort()
        {
            AutoDetectCommandClient watchCmdClient = null;
            try
            {
                // The service identifies the port by its COM name (port 3 becomes COM3) and is
                // given this output's ID.
                var portID = $"COM{OutputRef.Port}";
                watchCmdClient = new AutoDetectCommandClient();

                try
                {
                    _logger.Debug($"Making WCF service call to stop Auto-Detection on {portID} and lock the port for Custom Message {ID}");
                    watchCmdClient.StopDetectionOnInterface(portID, ID);

                    _logger.Trace("Closing the WCF client");
                    watchCmdClient.Close();
                }
                catch (EndpointNotFoundException) //No depth to full exception, just say detection service is not running and needs to be started
                {
                    _logger.Error($"Error stopping auto-detection on {portID}: No Endpoint is listening at {watchCmdClient?.Endpoint?.Address}");
                    watchCmdClient.Abort();
                    // When the service cannot be reached, the port is locked for this template in
                    // the local repository instead; the catch below does the same for any other
                    // failure.
                    Disseminator.DetectedMessageRepo.SetPortLockedByTemplate(ID, OutputRef.Port);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error stopping auto-detection on " + portID);
                    watchCmdClient.Abort();
                    Disseminator.DetectedMessageRepo.SetPortLockedByTemplate(ID, OutputRef.Port);
                }
                finally
                {
                    // Close is skipped when the client is already Closed or in a Faulted state, as
                    // it is after the Close or Abort above.
                    if (watchCmdClient != null)
                    {
                        //CommState Faulted --> .Close() will throw an exception 
                        //ObjectDisposedException: The InternalDispose method was called when the object was not in the closed or faulted state. 
                        //When calling Dispose() from a faulted state, the communications object is transitioned to the closed state.
                        //This transition might throw an exception. If InternalDispose() is called on a faulted object, the object is not cleanly closed
                        if (watchCmdClient.State != System.ServiceModel.CommunicationState.Closed
                            && watchCmdClient.State != System.ServiceModel.CommunicationState.Faulted
                            && watchCmdClient.InnerChannel.State != System.ServiceModel.CommunicationState.Faulted)
                            watchCmdClient.Close();
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error stopping auto-detection on COM{0}.", OutputRef.Port);
            }
            finally
            {
                watchCmdClient = null;
            }
        }

        #endregion Methods
    }
}
