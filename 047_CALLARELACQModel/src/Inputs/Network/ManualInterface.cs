/*
 * Sensor interface with no connection or worker task. Open ignores calls while already Open or
 * Opening; otherwise it closes and marks itself Open only when enabled. Close clears the shared
 * data sink and always ends in Closed.
 */
using NLog;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.IO;
using System;

namespace CALLAREL.ACQModel.Inputs.Network
{
    /// <summary>
    /// Manual Interface class
    /// </summary>
    public class ManualInterface : BaseSensorInterface
    {
        /// <summary>
        /// The base constructor takes the configuration directly, so message definitions are loaded
        /// before this body runs.
        /// </summary>
        public ManualInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel) : base(dataSink, cfgModel)
        {

        }

        /// <inheritdoc/>
        public override void Open()
        {
            try
            {
                // The state checks and the later set are separately locked, so two simultaneous
                // callers can both pass them.
                if (OpenState == OpenStates.Open)
                {
                    _logger.Info("Open called on Manual Interface " + DetailedConfiguration.Name + ", ignoring call b/c interface is already open.  Please call Close() first if you want to 'reopen' the manual interface.");
                    return;
                }
                if (OpenState == OpenStates.Opening)
                {
                    _logger.Info("Open called on Manual Interface " + DetailedConfiguration.Name + ", ignoring call b/c interface is already in the process of opening.");
                    return;
                }

                Close();

                if (!IsEnabled)
                {
                    _logger.Warn("Open() called for manual interface which is not enabled ({0}).  Aborting open request!", DetailedConfiguration.ID);
                    return;
                }

                OpenState = OpenStates.Open;   
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered trying to open Manual Interface: {0}", DetailedConfiguration.Name);
                // This method does not set Opening itself, so the delayed reset runs only if that
                // state was set elsewhere meanwhile.
                if (OpenState == OpenStates.Opening)
                    ResetInterface(5);
            }
        }

        /// <inheritdoc/>
        public override void Close()
        {
            try
            {
                OpenState = OpenStates.Closing;
                _dataSink.Clear();
            }
            catch (Exception ex2)
            {
                _logger.Error(ex2, "Error closing Manual Interface {0}", DetailedConfiguration.Name);
            }
            OpenState = OpenStates.Closed;
        }
    }
}
