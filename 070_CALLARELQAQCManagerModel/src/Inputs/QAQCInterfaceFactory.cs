/*
 * Builds a QAQCInterface only for a configuration that is a MessageDefinitionModel; for anything
 * else it logs an error and returns null instead of throwing.
 */
using NLog;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;
using CALLAREL.QAQCManagerModel.Inputs.Database;

namespace CALLAREL.QAQCManagerModel.Inputs
{
    public static class QAQCInterfaceFactory
    {
        public static ISensorInterface GenerateSensorInterface(IInterfaceDataSink<ByteBuffer> dataSink,
            IConfigModel cfgModel)
        {
            // The type check is also false for null, so a null model lands here and gets its own
            // message, because its type, Name and ID cannot be read.
            if (!(cfgModel is MessageDefinitionModel))
            {
                var errString = "";
                if (cfgModel == null)
                    errString = string.Format("Unable to process a sensor interface.  Null argument passed!");
                else
                    errString = string.Format(
                        "Unable to process a sensor interface.  Type passed:{0}  -  Name:{1}  -  ID:{2}",
                        cfgModel.GetType(), cfgModel.Name, cfgModel.ID);

                var logger = LogManager.GetCurrentClassLogger();
                logger.Error(errString);
                return null;
            }

            return new QAQCInterface(dataSink, cfgModel);
        }
    }
}
