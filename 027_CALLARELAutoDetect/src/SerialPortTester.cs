/*
 * Probes a serial port for incoming data by listening under each entry of a fixed list of port
 * settings in turn. TestForData refuses to start while IsListening is set, then runs testAsync.
 * For each setting, testAsync awaits detectOnSettingsAsync and passes the result to
 * handleDetectedMessages, stopping early on success or on a stop request. Cancellation is logged
 * and swallowed, while other errors are logged and rethrown. The outcome comes from whether
 * DetectedMessages holds anything once the run ends.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.AutoDetectModel;
using CALLAREL.IO;

#endregion

namespace CALLAREL.AutoDetect
{
    internal class SerialPortTester : SerialPortListener, ISerialPortTester
    {
        #region Construction

        public SerialPortTester(ServerSerialPort serverPort, IInterfaceDataSink<ByteBuffer> dataSink)
            : base(serverPort, dataSink)
        {
            _logger.Trace( "Instantiating SerialPortTester on " + serverPort.Name );

            _inQuickDataTestMode = true;

            // Settings are tried in list order: 14400 baud first, then 600, both 8 data bits, no
            // parity, one stop bit and no flow control, with ExecutionIndex numbering them 1 and
            // 2.
            _settingsToTest = new List<TestData>
            {
                new TestData(new SerialPortSettings()
                {
                    BaudRate = 14400, ParityValue = System.IO.Ports.Parity.None, DataBits = 8,
                    StopBitsValue = System.IO.Ports.StopBits.One, FlowControl = System.IO.Ports.Handshake.None,
                    ExecutionIndex = 1
                }),
                new TestData(new SerialPortSettings()
                {
                    BaudRate = 600, ParityValue = System.IO.Ports.Parity.None, DataBits = 8,
                    StopBitsValue = System.IO.Ports.StopBits.One, FlowControl = System.IO.Ports.Handshake.None,
                    ExecutionIndex = 2
                })
            };
        }

        #endregion

        public async Task<PortTestResult> TestForData()
        {
           _logger.Trace( $"{_typeName}: TestForData called on {_thisMessageInterface.Name}" );

            if ( IsListening )
            {
               _logger.Info( "{0}: TestForData called on {1} while testing is underway on the port.  Disregarding.",
                    _typeName, _thisMessageInterface.Name );
                return PortTestResult.Unknown;
            }

            try
            {
                IsListening = true;
                _stopListening = false;

                // Only one test runs per port: a second call while this flag is set returns
                // Unknown without touching the port.
                await testAsync();
            }
            catch ( OperationCanceledException cex )
            {
                _logger.Info( cex, "{0}: testing on {1} canceled.", _typeName, _thisMessageInterface.Name );
            }
            catch ( Exception ex )
            {
               _logger.Error( ex, "{0}: error encountered during the active port test process.", _typeName);

                throw ex;
            }
            finally
            {
                // Both flags are reset even on cancel or error, so a later TestForData call is not
                // turned away as Unknown.
                _stopListening = false;
                IsListening = false;
                MessageInterface.SetIsDetectingOff();
            }

            // A canceled run still reaches here, so messages gathered before the cancel still
            // yield DataFound.
            return ( DetectedMessages.Any() ? PortTestResult.DataFound : PortTestResult.NoData );
        }

        #region PRIVATE METHODS

        private async Task testAsync()
        {
            // Indexing by position keeps the attempts in the order the constructor listed them.
            for ( int i = 0; i < _settingsToTest.Count; i++ )
            {
                //Try to get data on this port given the settings
                ListenerTaskResult result = await detectOnSettingsAsync( _settingsToTest[i] );

                // A true result ends testing at once, skipping the remaining settings and the
                // delay.
                if ( handleDetectedMessages( _settingsToTest[i], result ) )
                {
                    return;
                }

                // The stop flag is checked only between settings, so a stop requested
                // mid-detection waits for that setting's attempt to finish before _cancelSource is
                // canceled.
                if ( shouldExitTesting() )
                {
                    _cancelSource.Cancel();
                    return;
                }

                // The pause also runs after the last setting, so a run with no data ends one wait
                // later than its final attempt.
                await Task.Delay( _settingsDetectionWait );
            }
            _logger.Debug("{0}: all test settings have been exhausted for {1} and no data was found.",
                _typeName, _thisMessageInterface.Name);
        }

        /// <summary>
        /// Reads _stopListening, which TestForData clears both before and after each run.
        /// </summary>
        private bool shouldExitTesting()
        {
            if ( _stopListening )
            {
                _logger.Info(_typeName + ":  requested to stop testing on  " + _thisMessageInterface.Name + ".  Exiting test cycle on the port." );
                return true;
            }
            return false;
        }

        #endregion PRIVATE METHODS
    }
}
