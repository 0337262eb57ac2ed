/*
 * Builds the concrete sensor interface for a configuration model by testing the model's runtime
 * type in turn, then passing the data sink and model unchanged to the chosen constructor. Network
 * models are split further by protocol name, and both UDP names share one class that differs only
 * in its broadcast flag. Every unsupported case logs an error and returns null, so callers must
 * check the result.
 */
using NLog;
using CALLAREL.ACQModel.Inputs.Derived;
using CALLAREL.ACQModel.Inputs.Interfaces;
using CALLAREL.ACQModel.Inputs.Network;
using CALLAREL.ACQModel.Inputs.SerialIO;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.IO;

namespace CALLAREL.ACQModel.Inputs
{
    public static class SensorInterfaceFactory
    {
        #region Private Properties
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Private Properties

        public static ISensorInterface GenerateSensorInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel)
        {
            // A null model fails this type test too, so null and foreign config types both end
            // here; the nested check only chooses the log text.
            if (!(cfgModel is SensorInterfaceModel))
            {
                string errorMsg;
                if (cfgModel == null)
                {
                    errorMsg = "Unable to process a sensor interface. Null argument passed!";
                }
                else
                {
                    errorMsg = $"Unable to process a sensor interface. " +
                        $"Type passed:{cfgModel.GetType()} - Name:{cfgModel.Name} - ID:{cfgModel.ID}";
                }

                _logger.Error(errorMsg);
                return null;
            }
            else if (cfgModel is PolledComInterfaceModel)
            {
                // The first matching type test wins, so this polled check must stay ahead of the
                // plain COM check for any model that matches both.
                return new PolledCOMInterface(dataSink, cfgModel);
            }
            else if (cfgModel is ComInterfaceModel)
            {
                return new COMInterface(dataSink, cfgModel);
            }
            else if (cfgModel is ManualInterfaceModel)
            {
                return new ManualInterface(dataSink, cfgModel);
            }
            else if (cfgModel is DerivedInterfaceModel)
            {
                return new DerivedInterface(dataSink, cfgModel);
            }
            else if (cfgModel is NetworkInterfaceModel)
            {
                // The protocol name is compared exactly and case-sensitively, so "udp" or a name
                // with a trailing space falls through to the default branch.
                switch ((cfgModel as NetworkInterfaceModel).NetworkProtocol.Name)
                {
                    case "TCP":
                        return new TCPInterface(dataSink, cfgModel);
                    case "UDP":
                        return new UDPInterface(dataSink, cfgModel)
                        {
                            IsBroadcast = false,
                        };
                    case "UDP Broadcast":
                        return new UDPInterface(dataSink, cfgModel)
                        {
                            IsBroadcast = true,
                        };
                    default:
                        _logger.Error("Invalid sensor network interface passed (" + (cfgModel as NetworkInterfaceModel).NetworkProtocol.Name + "), unable to generate!");
                        return null;
                }
            }
            else
            {
                _logger.Error("Invalid sensor interface passed, unable to generate!");
                return null;
            }
        }
    }
}
