/*
 * Gives a sensor interface without its own transport an open/closed lifecycle. Open closes first
 * and marks the interface Open only when enabled, and Close clears the shared data sink; no
 * reading or processing task is started.
 */
using NLog;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.IO;
using System;
namespace CALLAREL.ACQModel.Inputs.Derived
{
    /// <summary>
    /// Derived Interface class
    /// </summary>
    public class DerivedInterface : BaseSensorInterface
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public DerivedInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel) : base(dataSink)
        {
            // Set after the base constructor so the property setter also loads the message
            // definitions.
            DetailedConfiguration = cfgModel;
        }

        /// <inheritdoc/>
        public override void Open()
        {
            try
            {
                Close();
                if (!IsEnabled)
                {
                    _logger.Warn("Open() called for derived interface which is not enabled ({0}).  Aborting open request!", DetailedConfiguration.ID);
                    return;
                }

                OpenState = OpenStates.Open;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening derived interface {0}", DetailedConfiguration.Name);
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
                _logger.Error(ex2, "Error closing derived interface {0}", DetailedConfiguration.Name);
            }
            // Reached even if clearing the sink threw, so the state always ends Closed.
            OpenState = OpenStates.Closed;
        }
    }
}
