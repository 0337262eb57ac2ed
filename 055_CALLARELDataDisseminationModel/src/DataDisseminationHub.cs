/*
 * Relays data-dissemination control and status calls between SignalR clients. Each hub method
 * takes arguments from one connected client and invokes the same-named method on other
 * connections, and the hub keeps no state of its own beyond a shared logger. Most methods target
 * Clients.Others, so the sender does not receive its own message. EnableCustomMessage, SendEmail
 * and EnableGISTrigger use Clients.All, and CustomMessageInitData targets one connection. Methods
 * up to SubmissionStatusUpdates log and swallow exceptions; the ones after it let exceptions reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using CALLAREL.SignalR;
using NLog;


namespace CALLAREL.DataDisseminationModel
{
    public class DataDisseminationHub : CallarelHub<DataDisseminationHub>, IDisposable
    {
        /// <summary>
        /// Static, so this one logger is shared by every instance of the hub and used by all the
        /// catch blocks below.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public DataDisseminationHub() : base()
        { }

        public void EnableCustomMessage(Guid id, bool enable)
        {
            try
            {
                // Clients.All includes the calling connection, so the client that toggles a
                // message also receives its own enable notice, unlike the Others-based methods
                // below.
                Clients.All.EnableCustomMessage(id, enable);
            }
            catch (Exception ex)
            {
                // The exception is logged with its details and then dropped, so the method returns
                // normally and the calling client gets no error back.
                _logger.Error(ex, "Error in DataDisseminationHub EnableCustomMessage.");
            }
        }

        public void CustomMessageData(Guid id, DateTime timestamp, string msg, bool isDirty)
        {
            try
            {
                // Others skips the calling connection, so the client that produced this data is
                // not echoed its own update.
                Clients.Others.CustomMessageData(id, timestamp, msg, isDirty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub CustomMessageData.");
            }
        }

        /// <summary>
        /// Pairs with RequestCurrentCustomMessageStates, which passes the requester's connection id
        /// to the other clients. A client that sends that id back here as connID reaches only the
        /// requester. Here timestamp is nullable, unlike in CustomMessageData, so a state without a
        /// time can be sent.
        /// </summary>
        public void CustomMessageInitData(string connID, Guid id, DateTime? timestamp, string msg, bool isDirty)
        {
            try
            {
                Clients.Client(connID).CustomMessageInitData(id, timestamp, msg, isDirty);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub CustomMessageInitData.");
            }
        }

        public void UserDefinedMessage(string msg)
        {
            try
            {
                Clients.Others.UserDefinedMessage(msg);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub UserDefinedMessage.");
            }
        }

        /// <summary>
        /// args is typed object, so whatever the caller sends is forwarded as it is, with no shape
        /// check on the hub side.
        /// </summary>
        public void GenerateDemoMessage(object args)
        {
            try
            {
                Clients.Others.GenerateDemoMessage(args);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub GenerateDemoMessage.");
            }
        }

        public void RequestDirtyTemplateList()
        {
            try
            {
                Clients.Others.RequestDirtyTemplateList();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub RequestDirtyTemplateList.");
            }
        }

        public void RequestCurrentCustomMessageStates()
        {
            try
            {
                // The caller's own connection id is added to the broadcast so that each responder
                // can address its reply to that single connection through CustomMessageInitData.
                Clients.Others.RequestCurrentCustomMessageStates(Context.ConnectionId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub RequestCurrentCustomMessageStates.");
            }
        }

        public void DemoMessageGenerated(Guid id, string msg)
        {
            try
            {
                Clients.Others.DemoMessageGenerated(id, msg);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub DemoMessageGenerated.");
            }
        }

        public void CustomMessageTemplateDeleted(Guid id)
        {
            try
            {
                Clients.Others.CustomMessageTemplateDeleted(id);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub CustomMessageTemplateDeleted.");
            }
        }

        public void CustomMessageTemplateDirty(Guid id)
        {
            try
            {
                Clients.Others.CustomMessageTemplateDirty(id);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub CustomMessageTemplateDirty.");
            }
        }

        public void ACQUDPBroadcastModelUpdate(ACQUDPBroadcastModel item)
        {
            try
            {
                // The hub neither stores nor checks the model. It forwards the item as received,
                // and the same holds for the Added, Changed and Removed calls below.
                Clients.Others.ACQUDPBroadcastModelUpdate(item);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub ACQUDPBroadcastModelUpdate.");
            }
        }

        public void ACQUDPBroadcastModelAdded(ACQUDPBroadcastModel item)
        {
            try
            {
                Clients.Others.ACQUDPBroadcastModelAdded(item);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub ACQUDPBroadcastModelAdded.");
            }
        }

        public void ACQUDPBroadcastModelChanged(ACQUDPBroadcastModel item)
        {
            try
            {
                Clients.Others.ACQUDPBroadcastModelChanged(item);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub ACQUDPBroadcastModelChanged.");
            }
        }

        public void ACQUDPBroadcastModelRemoved(Guid id)
        {
            try
            {
                Clients.Others.ACQUDPBroadcastModelRemoved(id);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub ACQUDPBroadcastModelRemoved.");
            }
        }

        public void EnableSAMOS(bool? enable = null)
        {
            try
            {
                // enable defaults to null, and null is forwarded as null. Any meaning of a missing
                // value is left to the receiving clients.
                Clients.Others.EnableSAMOS(enable);
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub EnableSAMOS.");
            }
        }

        public void IsSamosEnabled(bool enabled)
        {
            try
            {
                Clients.Others.IsSamosEnabled(enabled);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub IsSamosEnabled.");
            }
        }

        public void EnableNCEI(bool? enable = null)
        {
            try
            {
                Clients.Others.EnableNCEI(enable);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub EnableNCEI.");
            }
        }

        public void SubmitDayToNCEI(DateTime? dayToSend = null)
        {
            try
            {
                // With no argument, dayToSend is forwarded as null, and the receivers decide which
                // day that implies.
                Clients.Others.SubmitDayToNCEI(dayToSend);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub SubmitDayToNCEI.");
            }
        }

        public void CancelActiveSubmission(DateTime? dayToCancel = null)
        {
            try
            {
                Clients.Others.CancelActiveSubmission(dayToCancel);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub CancelActiveSubmission.");
            }
        }

        public void IsNceiEnabled(bool enabled)
        {
            try
            {
                Clients.Others.IsNceiEnabled(enabled);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub IsNceiEnabled.");
            }
        }

        public void NceiDayExtracted(DateTime date, bool result)
        {
            try
            {
                Clients.Others.NceiDayExtracted(date, result);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub NceiDayExtracted.");
            }
        }

        public void NceiDayPackagingUpdate(DateTime date, int percentPackaged)
        {
            try
            {
                // percentPackaged is passed through without a range check, so receivers get
                // whatever integer the sender computed, for example 150 or -1 unchanged.
                Clients.Others.NceiDayPackagingUpdate(date, percentPackaged);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub NceiDayPackagingUpdate.");
            }
        }

        public void NceiDayTransmittingUpdate(DateTime date, int percentTransmitted)
        {
            try
            {
                Clients.Others.NceiDayTransmittingUpdate(date, percentTransmitted);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub NceiDayTransmittingUpdate.");
            }
        }

        public void SubmissionStatusUpdates(List<DateInProgress> dates)
        {
            try
            {
                // The whole list goes out in a single call, and a null or empty list is forwarded
                // unchanged.
                Clients.Others.submissionStatusUpdates(dates);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in DataDisseminationHub SubmissionStatusUpdates.");
            }
        }

        public void EnableTSG(bool? enable = null)
        {
            // From here on there is no try/catch, so an exception raised while invoking the
            // clients reaches the caller instead of being logged.
            Clients.Others.EnableTSG(enable);
        }

        public void IsTsgEnabled(bool enabled)
        {
            Clients.Others.IsTsgEnabled(enabled);
        }

        public void SendEmail(string to, string subject, string body, string cc, string bcc, bool deleteAfterSend, IEnumerable<string> filesToAttach)
        {
            // Clients.All includes the sender, so the requesting connection also receives
            // SendEmail. All seven arguments, including the attachment list, pass through
            // untouched.
            Clients.All.SendEmail(to, subject, body, cc, bcc, deleteAfterSend, filesToAttach);
        }

        public void SendEmailToShip(string subject, string body)
        {
            Clients.Others.SendEmailToShip(subject, body);
        }

        public void EnableGISTrigger(Guid id, bool enable)
        {
            // Uses All like EnableCustomMessage, so the sender is notified along with every other
            // connection.
            Clients.All.EnableGISTrigger(id, enable);
        }

        public void Dispose()
        {
        }
    }
}
