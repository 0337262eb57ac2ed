/*
 * Broadcasts each custom message to connected clients through the dissemination hub's user-defined
 * broadcast. Open and Close only set the IsOpen flag, and any exception thrown while sending is
 * logged rather than passed to the caller.
 */
using CALLAREL.DataDisseminationModel;
using CALLAREL.ResilientServiceClient;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class SignalROutput : BaseOutput
    {
        #region Properties

        public SignalRCustomMessageOutput OutputRef { get; private set; }

        #endregion Properties

        #region Constructors

        public SignalROutput(Guid cmID, SignalRCustomMessageOutput outputRef) : base(cmID)
        {
            OutputRef = outputRef;
        }

        #endregion Constructors

        #region Methods

        public override void Open()
        {
            IsOpen = true;
        }

        public override void Close()
        {
            IsOpen = false;
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            try
            {
                //DO NOT throw if we aren't able to write to this output
                Disseminator.DisseminationHub.SendUserDefinedBroadcastAsync(msg);
                // Runs only when the broadcast call returns without throwing; its result is not
                // awaited.
                base.Send(msg, isDirty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing message to SignalR!");
            }
        }

        #endregion Methods
    }
}
