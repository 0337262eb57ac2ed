/*
 * Holds the shared bookkeeping for custom-message outputs and a factory that picks the concrete
 * output for a configured destination. Subclasses implement Open and Close and override Send to
 * deliver the text. They then call the base Send, which records the last value and its UTC time
 * and notifies the dissemination hub. Dispose just calls Close, so disposing an output has the
 * same effect as closing it.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Net.Sockets;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public abstract class BaseOutput : IDisposable, ICustomMessageOutput
    {
        #region Properties

        /// <summary>
        /// The factory passes the template ID in here. It tags hub notifications and, in the serial
        /// output, the port lock.
        /// </summary>
        protected Guid ID { get; private set; }
        protected NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public string LastMsgValue { get; set; }
        public DateTime LastMsgTimeStamp { get; set; }
        public bool IsOpen { get; protected set; }

        #endregion Properties

        #region Constructors

        public BaseOutput(Guid id)
        {
            ID = id;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Subclasses call this only after their own delivery succeeds, so LastMsgValue and
        /// LastMsgTimeStamp reflect the last message actually handed off. A null isDirty is
        /// reported as false, and the hub call's result is not awaited.
        /// </summary>
        public virtual void Send(string msg, bool? isDirty = null)
        {
            LastMsgValue = msg;
            LastMsgTimeStamp = DateTime.UtcNow;
            Disseminator.DisseminationHub.SendCustomMessageDataUpdatedAsync(ID, LastMsgTimeStamp, msg, isDirty ?? false);
        }

        public abstract void Open();

        public abstract void Close();

        public virtual void Dispose()
        {
            Close();
        }

        internal static ICustomMessageOutput GenMessageOutput(Guid templateID, string templateName, PackagingFormats outputFormat, BaseCustomMessageOutput outputInfo, IAppSettingsRepository appSettings)
        {
            // The checks run in order against the runtime type of outputInfo, and the first match
            // decides. TCP maps to TCPOutput and all three UDP variants share UDPOutput; any other
            // protocol throws ArgumentException. An unrecognized type is logged and null is
            // returned, so callers must handle a null output.
            if (outputInfo is COMCustomMessageOutput)
                return new SerialOutput(templateID, outputInfo as COMCustomMessageOutput);
            else if (outputInfo is IPCustomMessageOutput ipOut)
            {
                switch (ipOut.Protocol)
                {
                    case IPCustomMessageOutput.IPProtocol.TCP:
                        return new TCPOutput(templateID, ipOut);
                    case IPCustomMessageOutput.IPProtocol.UDPBroadcast:
                    case IPCustomMessageOutput.IPProtocol.UDPMulticast:
                    case IPCustomMessageOutput.IPProtocol.UDP:
                        return new UDPOutput(templateID, ipOut);
                    default:
                        throw new ArgumentException("Invalid IP output specified");
                }
            }
            else if (outputInfo is SignalRCustomMessageOutput)
                return new SignalROutput(templateID, outputInfo as SignalRCustomMessageOutput);
            else if (outputInfo is FileCustomMessageOutput)
                return new FileOutput(templateID, outputFormat, outputInfo as FileCustomMessageOutput);
            else if (outputInfo is EmailCustomMessageOutput)
                return new EmailOutput(templateID, templateName, outputFormat, outputInfo as EmailCustomMessageOutput, appSettings);
            else if (outputInfo is HttpPostCustomMessageOutput)
                return new HttpPostOutput(templateID, templateName, outputFormat, outputInfo as HttpPostCustomMessageOutput, appSettings);
            else
            {
                LogManager.GetCurrentClassLogger().Error("Unable to determine custom message output type: {0}", outputInfo.GetType().Name);
                return null;
            }
        }

        #endregion Methods
    }
}
