/*
 * Connects a SignalR hub to the local dissemination service in both directions. Connect first
 * awaits the base connection and then registers handlers that turn incoming hub calls into the
 * public EventHandler fields. A host assigns those fields to act on remote requests, such as
 * toggling a message template, submitting a day or sending an email. The remaining methods go the
 * other way, pushing template refreshes, emails, broadcast model changes, custom message data and
 * NCEI progress to the hub. Outbound failures are logged rather than thrown, except in
 * SendACQUDPBroadcastModelUpdateAsync and SendSubmissionStatusUpdates, which can return a faulted
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataManagerModel;
using CALLAREL.NotificationModel;
using CALLAREL.Units;

namespace CALLAREL.DataManager.Client.Provider
{
    /// <summary>
    /// The hub-facing callbacks are public delegate fields rather than C# events, so any holder can
    /// assign, replace or invoke them. Each handler in Connect uses ?.Invoke, so a field left unset
    /// simply drops that hub call.
    /// </summary>
    public class DataDisseminationProvider : DataClient
    {
        /// <summary>
        /// StartCustomMessage and StopCustomMessage share the single EnableCustomMessage hub call,
        /// and its bool picks which one fires. The Guid is the template id, as sent by
        /// EnableCustomMessage below.
        /// </summary>
        public EventHandler<Guid> StartCustomMessage;
        public EventHandler<Guid> StopCustomMessage;
        public EventHandler<JToken> GenerateDemoMessage;
        public EventHandler<EventArgs> RequestDirtyTemplateList;
        /// <summary>
        /// Receives the connection id string that the hub passes along with the request.
        /// </summary>
        public EventHandler<string> RequestCurrentCustomMessageStates;
        /// <summary>
        /// The nullable bool is forwarded unchanged, so subscribers to these three fields must
        /// handle null as well as true and false.
        /// </summary>
        public EventHandler<bool?> EnableSAMOS;
        public EventHandler<bool?> EnableNCEI;
        public EventHandler<bool?> EnableTSG;
        /// <summary>
        /// Both the submit and cancel callbacks take a nullable DateTime naming the day, and null
        /// is passed through as is.
        /// </summary>
        public EventHandler<DateTime?> SubmitDayToNCEI;
        public EventHandler<DateTime?> CancelActiveSubmission;
        public EventHandler<CALLARELEmailModel> SendEmailRequested;
        public EventHandler<CALLARELEmailModel> SendEmailToShipRequested;
        public EventHandler<Guid> StartGISTrigger;
        public EventHandler<Guid> StopGISTrigger;

        private Logger _logger = LogManager.GetCurrentClassLogger();

        public DataDisseminationProvider(string clientName, string baseUrl = "https://localhost", string hubName = "DataDisseminationHub") : base(baseUrl, hubName, clientName)
        {
        }

        /// <summary>
        /// base.Connect is awaited before any Hub.On registration, so the handlers attach to
        /// whatever hub proxy the base class has set up by then.
        /// </summary>
        public override async Task Connect()
        {
            await base.Connect();

            // One hub method drives two callbacks. For example, (id, true) raises
            // StartCustomMessage with id, and (id, false) raises StopCustomMessage.
            Hub.On<Guid, bool>("EnableCustomMessage", (id, enable) => { 
                if (enable) StartCustomMessage?.Invoke(this, id); 
                else StopCustomMessage?.Invoke(this, id); 
            });

            Hub.On<JToken>("GenerateDemoMessage", args => { 
                GenerateDemoMessage?.Invoke(this, args); 
            });

            Hub.On("RequestDirtyTemplateList", () => {
                RequestDirtyTemplateList?.Invoke(this, new EventArgs());
            });
            // This untyped On overload delivers connID without a declared type. It is then passed
            // on as the string argument of RequestCurrentCustomMessageStates.
            Hub.On("RequestCurrentCustomMessageStates", connID =>
            {
                RequestCurrentCustomMessageStates?.Invoke(this, connID);
            });

            Hub.On<bool?>("EnableSAMOS", enable => { 
                EnableSAMOS?.Invoke(this, enable); 
            });

            Hub.On<bool?>("EnableNCEI", enable => { 
                EnableNCEI?.Invoke(this, enable); 
            });

            Hub.On<bool?>("EnableTSG", enable => { 
                EnableTSG?.Invoke(this, enable); 
            });

            // A day's submission runs off the connection's receive loop, so that the hub's other
            // calls (a cancel of that submission among them) reach the service meanwhile.
            Hub.On<DateTime?>("SubmitDayToNCEI", dayToSend => {
                // Because the delegate runs inside Task.Run, this handler returns at once. An
                // exception thrown by a subscriber ends up in the discarded task, not in the hub's
                // receive loop.
                _logger.Trace("Triggering SubmitDayToNCEI in DataDisseminationProvider.");
                Task.Run(() => SubmitDayToNCEI?.Invoke(this, dayToSend)); 
            });

            Hub.On<DateTime?>("CancelActiveSubmission", dayToSend => {
                _logger.Trace("Triggering CancelActiveSubmission in DataDisseminationProvider.");
                // This runs inline, unlike SubmitDayToNCEI, so it can fire while a submission
                // started through Task.Run is still running.
                CancelActiveSubmission?.Invoke(this, dayToSend); 
            });

            // Mirrors EnableCustomMessage: true raises StartGISTrigger and false raises
            // StopGISTrigger for the trigger id.
            Hub.On<Guid, bool>("EnableGISTrigger", (id, enable) => {
                if (enable) StartGISTrigger?.Invoke(this, id); 
                else StopGISTrigger?.Invoke(this, id); 
            });


            // Builds a CALLARELEmailModel from the hub arguments and reads each listed file into
            // memory before raising SendEmailRequested. Any exception, including one from a
            // subscriber or an unreadable file, is caught and logged. In that case the email
            // request stops there.
            Hub.On<string, string, string, string, string, bool, IEnumerable<string>>("SendEmail", (to, subject, body, cc, bcc, deleteAfterSend, filesToAttach) =>
            {
                try
                {
                    CALLARELEmailModel email = new CALLARELEmailModel()
                    {
                        To = to,
                        CC = cc,
                        Bcc = bcc,
                        Body = body,
                        Subject = subject,
                    };
                    // A null file list means the email goes out with no attachments.
                    if (filesToAttach != null)
                    {
                        foreach (var filename in filesToAttach)
                        {
                            // A missing file is logged and skipped, so the email is still raised
                            // with whichever attachments were found.
                            if (File.Exists(filename))
                            {
                                // Only the file name becomes the attachment key. For example,
                                // /data/out/day.zip is attached as day.zip.
                                string shortname = Path.GetFileName(filename);
                                byte[] fileContents = File.ReadAllBytes(filename);
                                email.Attachments.Add(new KeyValuePair<string, byte[]>(shortname, fileContents));
                                if (deleteAfterSend)
                                {
                                    // Deletion happens right after the read and before the event
                                    // is raised. If a later file or the subscriber then fails,
                                    // this file is already gone, and its bytes survive only in the
                                    // model.
                                    File.Delete(filename);
                                }
                            }
                            else
                            {
                                _logger.Error("Unable to attach file to an email, file not found! {0}", filename);
                            }
                        }
                    }
                    _logger.Trace("Triggering SendEmailRequested in DataDisseminationProvider.");
                    SendEmailRequested?.Invoke(this, email);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error generating email request!");
                }
            });

            // Only subject and body are set. Every other field of the model keeps its default.
            Hub.On<string, string>("SendEmailToShip", (subject, body) =>
            {
                CALLARELEmailModel email = new CALLARELEmailModel()
                {
                    Subject = subject,
                    Body = body,
                };
                SendEmailToShipRequested?.Invoke(this, email);
            });



        }

        /// <summary>
        /// Returns the hub's bool, or false when the call throws, so a false result does not
        /// distinguish a refused reload from a failed call.
        /// </summary>
        public async Task<bool> RefreshTemplatesFromDB()
        {
            try
            {
                return await Hub.Invoke<bool>("RefreshTemplatesFromDB");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in RefreshTemplatesFromDB");
            }
            return false;
        }
        /// <summary>
        /// Same as RefreshTemplatesFromDB, but for a single template id.
        /// </summary>
        public async Task<bool> RefreshTemplateFromDB(Guid templateID)
        {
            try
            {
                return await Hub.Invoke<bool>("RefreshTemplateFromDB", templateID);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in RefreshTemplateFromDB");
            }
            return false;
        }

        /// <summary>
        /// Sends empty strings for cc and bcc. The task from Hub.Invoke is not awaited, so the
        /// method returns before the hub replies, and the catch sees only errors that Invoke throws
        /// synchronously.
        /// </summary>
        public void SendEmail(string to, string subject, string body, bool deleteAfterSend, params string[] filesToAttach)
        {
            try
            {
                // The null-conditional keeps a null array as null, and the SendEmail handler
                // treats null as no attachments. File paths travel as strings and are opened by
                // that handler, so they must exist where it runs.
                Hub.Invoke("SendEmail", to, subject, body, "", "", deleteAfterSend, filesToAttach?.AsEnumerable());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendEmail");
            }
        }

        public void SendEmail(string to, string subject, string body, string cc, string bcc, bool deleteAfterSend, params string[] filesToAttach)
        {
            try
            {
                // A null cc or bcc is replaced by an empty string before sending.
                Hub.Invoke("SendEmail", to, subject, body, cc ?? "", bcc ?? "", deleteAfterSend, filesToAttach?.AsEnumerable());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendEmail");
            }
        }

        /// <summary>
        /// Unlike SendEmail, this awaits the hub call, so a failure reported by the hub is also
        /// caught and logged here.
        /// </summary>
        public async Task SendEmailToShip(string subject, string body)
        {
            try
            {
                _logger.Trace("Sending email to ship. Subject : " + subject);
                await Hub.Invoke("SendEmailToShip", subject, body);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendEmailToShip");
            }
        }

        /// <summary>
        /// Fire-and-forget: the Invoke task is not awaited. The receiving side's
        /// EnableCustomMessage handler maps the bool to start or stop.
        /// </summary>
        public void EnableCustomMessage(Guid customMessageTemplateID, bool enable)
        {
            try
            {
                Hub.Invoke("EnableCustomMessage", customMessageTemplateID, enable);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in EnableCustomMessage");
            }

        }

        /// <summary>
        /// Fire-and-forget counterpart for GIS triggers, received by the EnableGISTrigger handler.
        /// </summary>
        public void EnableGISTrigger(Guid triggerID, bool enable)
        {
            try
            {
                Hub.Invoke("EnableGISTrigger", triggerID, enable);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in EnableGISTrigger");
            }

        }

        /// <summary>
        /// Returns a faulted task when not connected or when Invoke throws at once. A failure of
        /// the hub call itself is only logged by the continuation, and the continuation's task
        /// completes normally, so callers see success in that case.
        /// </summary>
        public Task SendACQUDPBroadcastModelUpdateAsync(ACQUDPBroadcastModel updatedItem)
        {
            Task retval;
            if (!IsConnected())
                retval = Task.FromException(new Exception("SignalR not connected yet"));
            else
            {
                try
                {
                    retval = Hub.Invoke("ACQUDPBroadcastModelUpdate", updatedItem)
                        .ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                                _logger.Error(task.Exception.GetBaseException(), "There was an error calling ACQUDPBroadcastModelUpdate.");
                        });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in SendACQUDPBroadcastModelUpdateAsync");
                    retval = Task.FromException(ex);
                }
            }
            return retval;
        }

        /// <summary>
        /// The senders from here down are async void and return silently when not connected. The
        /// ContinueWith logs a faulted hub call and then completes normally, so the await does not
        /// throw. The catch therefore only sees errors that Invoke throws before a task exists.
        /// </summary>
        public async void SendACQUDPBroadcastModelAdded(ACQUDPBroadcastModel addedItem)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<ACQUDPBroadcastModel>("ACQUDPBroadcastModelAdded", addedItem)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling ACQUDPBroadcastModelAdded.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendACQUDPBroadcastModelAdded");
            }
        }

        /// <summary>
        /// Same pattern as SendACQUDPBroadcastModelAdded, for a changed item.
        /// </summary>
        public async void SendACQUDPBroadcastModelChanged(ACQUDPBroadcastModel changedItem)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<ACQUDPBroadcastModel>("ACQUDPBroadcastModelChanged", changedItem)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling ACQUDPBroadcastModelChanged.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendACQUDPBroadcastModelChanged");
            }
        }

        /// <summary>
        /// For removals, only the id is sent, not the whole model.
        /// </summary>
        public async void SendACQUDPBroadcastModelRemoved(Guid removedID)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<Guid>("ACQUDPBroadcastModelRemoved", removedID)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling ACQUDPBroadcastModelRemoved.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendACQUDPBroadcastModelRemoved");
            }
        }

        /// <summary>
        /// Sends a template's id, timestamp, text and dirty flag. SendCustomMessageInitDataAsync
        /// differs by a leading connection id and a nullable timestamp.
        /// </summary>
        public async void SendCustomMessageDataUpdatedAsync(Guid id, DateTime timestamp, string msg, bool isDirty)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("CustomMessageData", id, timestamp, msg, isDirty)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling CustomMessageData.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendCustomMessageDataUpdatedAsync");
            }

        }

        /// <summary>
        /// The first hub argument is a connection id string, such as the one delivered through
        /// RequestCurrentCustomMessageStates. The timestamp may be null.
        /// </summary>
        public async void SendCustomMessageInitDataAsync(string connID, Guid id, DateTime? timestamp, string msg, bool isDirty)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("CustomMessageInitData", connID, id, timestamp, msg, isDirty)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling CustomMessageInitData.");
                    });
            }

            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendCustomMessageInitDataAsync");
            }
        }


        /// <summary>
        /// Sends a free-form string as the UserDefinedMessage hub call.
        /// </summary>
        public async void SendUserDefinedBroadcastAsync(string msg)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("UserDefinedMessage", msg)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling UserDefinedMessage.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendUserDefinedBroadcastAsync");
            }

        }

        /// <summary>
        /// The id ties the generated text to its template, the outbound side of a
        /// GenerateDemoMessage request.
        /// </summary>
        public async void SendGeneratedDemoMessageAsync(Guid id, string msg)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("DemoMessageGenerated", id, msg)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling DemoMessageGenerated.");
                    });
            }

            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendGeneratedDemoMessageAsync");
            }
        }

        /// <summary>
        /// Notifies the hub by id only. Nothing is sent when the client is disconnected.
        /// </summary>
        public async void SendCustomMessageTemplateDeleted(Guid id)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("CustomMessageTemplateDeleted", id)
                    .ContinueWith(task => {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling CustomMessageTemplateDeleted.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendCustomMessageTemplateDeleted");
            }

        }

        /// <summary>
        /// Reports a template as dirty. It pairs with the isDirty flag carried by the custom
        /// message data calls.
        /// </summary>
        public async void SendCustomMessageTemplateDirty(Guid id)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<string>("CustomMessageTemplateDirty", id)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling CustomMessageTemplateDirty.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendCustomMessageTemplateDirty");
            }
        }

        /// <summary>
        /// Reports SAMOS's on or off state, the outbound side of the EnableSAMOS callback.
        /// SendIsTsgEnabled and SendIsNceiEnabled follow the same pattern for TSG and NCEI.
        /// </summary>
        public async void SendIsSamosEnabled(bool isEnabled)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("IsSamosEnabled", isEnabled)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling IsSamosEnabled.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendIsSamosEnabled");
            }
        }

        public async void SendIsTsgEnabled(bool isEnabled)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("IsTsgEnabled", isEnabled)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling IsTsgEnabled.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendIsTsgEnabled");
            }
        }

        public async void SendIsNceiEnabled(bool isEnabled)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("IsNceiEnabled", isEnabled)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling IsNceiEnabled.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendIsNceiEnabled");
            }
        }

        /// <summary>
        /// Reports the outcome of extracting one day, as a date and a bool.
        /// </summary>
        public async void SendNceiDayExtracted(DateTime date, bool result)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("NceiDayExtracted", date, result)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling NceiDayExtracted.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendNceiDayExtracted");
            }
        }

        /// <summary>
        /// percentPackaged is sent exactly as given, with no clamping to a 0 to 100 range.
        /// </summary>
        public async void SendNceiDayPackagingUpdate(DateTime date, int percentPackaged)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("NceiDayPackagingUpdate", date, percentPackaged)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling NceiDayPackagingUpdate.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendNceiDayPackagingUpdate");
            }
        }

        /// <summary>
        /// Same as the packaging update, but for the transmit stage of the same day.
        /// </summary>
        public async void SendNceiDayTransmittingUpdate(DateTime date, int percentTransmitted)
        {
            if (!IsConnected()) return;
            try
            {
                await Hub.Invoke<bool>("NceiDayTransmittingUpdate", date, percentTransmitted)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            _logger.Error(task.Exception.GetBaseException(), "There was an error calling NceiDayTransmittingUpdate.");
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendNceiDayTransmittingUpdate");
            }
        }

        /// <summary>
        /// Returns without a hub call when not connected or when the list is empty. A null list
        /// makes Any throw outside the try, so the returned task faults instead of logging.
        /// </summary>
        public async Task SendSubmissionStatusUpdates(List<DateInProgress> dates)
        {
            if (!IsConnected()) return;
            if (!dates.Any()) return;
            try
            {
                // Sorts newest first; for example, days 3, 1 and 2 are sent as 3, 2, 1. ToList
                // makes a new list, so the caller's list keeps its order.
                dates = dates.OrderByDescending(d => d.Date).ToList();
                string json = JsonConvert.SerializeObject(dates, new JsonSerializerSettings
                {
                    PreserveReferencesHandling = PreserveReferencesHandling.None,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                await Hub.Invoke("SubmissionStatusUpdates", dates);
            }
            catch (Newtonsoft.Json.JsonSerializationException ex)
            {
                _logger.Error(ex, "Serialization failed in SendSubmissionStatusUpdates");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendSubmissionStatusUpdates.");
            }
        }
    }
}
