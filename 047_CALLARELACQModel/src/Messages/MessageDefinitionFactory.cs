/*
 * Turns a message definition model into the message object that will handle it. The class is
 * chosen by the model's runtime type and, for polled COM devices, by the device's configuration.
 * Each object is built with an initializer that sets DetailedConfiguration first. That setter runs
 * SetupMessage to create the source id and parser, and Device is assigned only afterwards. Null or
 * non-message models, and unmatched types, are logged and give null.
 */
using NLog;
using System.Linq;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ACQModel.Inputs;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Static factory class used to generate an IMessageDefinition type object from an IConfigModel, by determining which specific type of message the configuration model is representing
    /// </summary>
    public static class MessageDefinitionFactory
    {
        public static IMessageDefinition GenerateMessageDefinition(IConfigModel cfgModel, ISensorInterface dev)
        {
            // A null model fails this test, so it takes the error path before the device is
            // touched.
            if (!(cfgModel is MessageDefinitionModel))
            {
                string errorMsg = "";
                if (cfgModel == null)
                {
                    errorMsg = string.Format("Unable to process a message definition.  Null argument passed!", cfgModel);
                }
                else
                {
                    errorMsg = string.Format("Unable to process a message definition.  Type passed:{0}  -  Name:{1}  -  ID:{2}", cfgModel.GetType(), cfgModel.Name, cfgModel.ID);
                }
                LogManager.GetCurrentClassLogger().Error(errorMsg);
                return null;
            }
            else
            {
                // On a polled COM device, NMEA, delimited and fixed models get their polled
                // variants, which add the prompt and queue order. Any other model type has no
                // branch here and falls through to the general chain below.
                if (dev.DetailedConfiguration is PolledComInterfaceModel)
                {
                    if (cfgModel is NmeaMessageDefModel)
                    {
                        return new PolledNMEA183Message
                        {
                            DetailedConfiguration = cfgModel,
                            Device = dev,
                        };
                    }
                    else if (cfgModel is DelimitedMessageDefModel)
                    {
                        return new PolledDelimitedMessage
                        {
                            DetailedConfiguration = cfgModel,
                            Device = dev,
                        };
                    }
                    else if (cfgModel is FixedMessageDefModel)
                    {
                        return new PolledFixedMessage
                        {
                            DetailedConfiguration = cfgModel,
                            Device = dev,
                        };
                    }
                }
                // Type tests run in order and the first match wins, so a model matching several of
                // these types gets the earliest class listed.
                if (cfgModel is NmeaMessageDefModel)
                {
                    return new NMEA183Message
                    {
                        DetailedConfiguration = cfgModel,
                        Device = dev,
                    };
                }
                else if (cfgModel is DelimitedMessageDefModel)
                {
                    return new DelimitedMessage
                    {
                        DetailedConfiguration = cfgModel,
                        Device = dev,
                    };
                }
                else if (cfgModel is FixedMessageDefModel)
                {
                    return new FixedMessage
                    {
                        DetailedConfiguration = cfgModel,
                        Device = dev,
                    };
                }
                else if (cfgModel is DerivedMessageDefModel)
                {
                    // Every derived model becomes the custom derived class, whatever calculation
                    // it describes. A derived model on a polled device also arrives here, because
                    // the polled block has no derived branch.
                    return new Derived.DerivedCustomMessage
                    {
                        DetailedConfiguration = cfgModel,
                        Device = dev,
                    };
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Error("Invalid message definition passed, unable to generate!");
                    return null;
                }
            }
        }
    }
}
