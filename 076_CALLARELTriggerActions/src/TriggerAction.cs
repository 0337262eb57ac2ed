/*
 * Runs one configured trigger action, choosing the handler by the numeric ID of the model's action
 * type: start or stop a Windows service, start or end an event template, send an email, toggle a
 * custom message, call a REST service, start or stop data logging through two command clients, or
 * mark a cruise leg. Each handler casts Model to its own concrete subclass, so the model's runtime
 * type must match its type ID. Callers set the port and position properties before ExecuteAction,
 * because the email, REST and cruise-leg handlers read them. Handlers for IDs 1, 2, 3 and 5 return
 * nothing and the dispatcher reports true, while handlers for IDs 6, 7 and 8 return their own
 * result.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TriggerActionModel;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.TriggerActionRepositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.TemplateModels;

namespace CALLAREL.TriggerActions
{
    // Executes a defined trigger action
    public class TriggerAction : ITriggerAction
    {
        // Fields.   
        private DataDisseminationProvider _ddProvider;
        private EventProvider _eventProvider;
        private ICallarelFileRepository _fileRepository;
        private MarkCruiseLegActionRepository _markCruiseLegActionRepository;
        private IServiceNoAuth _serviceNoAuth;

        /// <summary>
        /// One logger per class, shared by the constructor's background task and every handler.
        /// </summary>
        private Logger _logger = LogManager.GetCurrentClassLogger();

        // Constructor.
        public TriggerAction(BaseTriggerActionModel model,
                             DataDisseminationProvider ddProvider,
                             EventProvider eventProvider,
                             ICallarelFileRepository fileRepository,
                             MarkCruiseLegActionRepository markCruiseLegActionRepository,
                             IServiceNoAuth serviceNoAuth)
        {
            Model = model;
            _ddProvider = ddProvider;
            _fileRepository = fileRepository;
            _markCruiseLegActionRepository = markCruiseLegActionRepository;
            _eventProvider = eventProvider;
            _serviceNoAuth = serviceNoAuth;

            // Connect as early as possible...
            Task.Run(() =>
            {
                // The constructor does not wait for this task, so Connect may still be running
                // when ExecuteAction is first called. Only CALLARELHubConnectionException is
                // caught and logged here.
                try
                {
                    _eventProvider.Connect().GetAwaiter().GetResult();
                }
                catch (CALLARELHubConnectionException ex)
                {
                    _logger.Error(ex);
                }
            });
        }


        // Trigger action model.
        public BaseTriggerActionModel Model { get; private set; }


        // Data used to evaluate GIS triggers/queries.
        public int? PortID { get; set; }
        /// <summary>
        /// PortName and PortAction are read only by the email handler, which appends them to the
        /// subject.
        /// </summary>
        public string PortName { get; set; }
        public string PortAction { get; set; }
        /// <summary>
        /// Used only by the cruise-leg handler, which passes it to the repository.
        /// </summary>
        public GeographicPointObservation GeographicPoint { get; set; }

        // Executes trigger action.

        public async Task<bool> ExecuteAction()
        {
            // With CancellationToken.None the token has no effect; in either overload only the
            // cruise-leg handler receives it.
            return await ExecuteAction(CancellationToken.None);
        }

        public async Task<bool> ExecuteAction(CancellationToken cancellationToken)
        {
            // IDs 4 and any value above 8 reach default and throw NotImplementedException. For
            // example, ID 4 reports the type's name and "(4)" in the message.
            switch (Model.TriggerActionType.ID)
            {
                case 1:
                    executeServiceAction();
                    break;

                case 2:
                    executeEventAction();
                    break;

                case 3:
                    executeEmailAction();
                    break;

                case 5:
                    executeCustomMessageAction();
                    break;

                case 6:
                    return await executeRestApiAction();

                case 7:
                    return await executeLoggingControlAction();

                case 8:
                    return await executeMarkCruiseLegAction(cancellationToken);

                default:
                    throw new NotImplementedException(string.Format("Trigger handling not implemented for type {0} ({1}).",
                                                                    Model.TriggerActionType.Name, Model.TriggerActionType.ID));

            }

            // Reached only by the void handlers. The service handler catches and logs its own
            // errors, so type 1 returns true even when the service failed to change state.
            return true;
        }

        // Executes a service action.
        private void executeServiceAction()
        {
            // Throws InvalidCastException if the model's runtime type does not match its type ID.
            // This throw is not caught here.
            ServiceAction svcAction = (ServiceAction)Model;

            using (ServiceController sc = new ServiceController(svcAction.ServiceName))
            {
                // Kept only so the error message can say whether start or stop was attempted.
                string action = "start";

                try
                {
                    // Timeout is taken as milliseconds, so 30000 waits up to 30 seconds.
                    // WaitForStatus throws if the target status is not reached in time, and the
                    // catch below logs that.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(svcAction.Timeout);

                    if (svcAction.IsServiceStart)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                    else
                    {
                        action = "stop";

                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                catch (Exception ex)
                {
                    string status;
                    // Reading Status can itself throw, for example when the named service cannot
                    // be queried, so "unknown" is logged instead of letting a second exception
                    // escape the catch.
                    try
                    {
                        status = sc.Status.ToString();
                    }
                    catch (Exception)
                    {
                        status = "unknown";
                    }
                    _logger.Error(ex, string.Format("An error was encountered attempting to {0} the {1} service.  Service status is {2}.", action, svcAction.ServiceName, status));
                }
            }
        }

        // Executes an event action.
        private void executeEventAction()
        {
            EventAction evtAction = (EventAction)Model;

            if (evtAction.IsEventStart)
            {
                // Starts the template and passes the join flag. The else branch ends every event
                // created from that template instead.
                _eventProvider.StartTemplate(evtAction.Event.Id, evtAction.IsJoinAfterCreate);
            }
            else
            {
                _eventProvider.EndAllEventsForTemplate(evtAction.Event.Id);
            }
        }

        // Executes an email action.
        private void executeEmailAction()
        {
            EmailAction email = (EmailAction)Model;

            // Copy attachments to local directory.
            string[] attachments = null;
            // When there are no attachments the array stays null, and null is what reaches
            // SendEmail.
            if (email.Attachments != null && email.Attachments.Count() > 0)
            {
                attachments = new string[email.Attachments.Count()];

                int i = 0;
                foreach (CallarelFileModel temp in email.Attachments)
                {
                    // Load the actual file data if not yet loaded.
                    if (temp.FileData == null || temp.FileData.Length == 0)
                    {
                        // Fills FileData in place on the attachment model before its bytes are
                        // written below.
                        _fileRepository.LoadCallarelFileData(temp, true, false);
                    }

                    // Create file in OS temp directory;
                    string filename = Path.GetTempPath() + Path.GetFileName(temp.FileName);

                    // Path.GetFileName drops any directory part of the stored name, so the file is
                    // written directly into the OS temp directory.
                    using (FileStream fs = File.Create(filename))
                    {
                        fs.Write(temp.FileData, 0, temp.FileData.Length);
                        fs.Flush();
                        fs.Close();
                    }
                    // i keeps each array slot in the same order as the attachment enumeration.
                    attachments[i] = filename;
                    i++;
                }
            }

            string msg = "";
            // The suffix is added only when both values are non-blank. For example, PortAction
            // "Enter" and PortName "Port A" turn subject "Alert" into "Alert (Enter Port A)".
            if (!string.IsNullOrWhiteSpace(PortAction) && !string.IsNullOrWhiteSpace(PortName))
                msg = " (" + PortAction + " " + PortName + ")";

            string emailSubject = email.EmailSubject + msg;

            // Logs the configured subject without the port suffix.
            _logger.Info("GIS trigger email action sending email To: " + email.EmailTo + " with Subject: " + email.EmailSubject + " and Body: " + email.EmailBody);

            if (_ddProvider.IsConnected())
            {
                _ddProvider.SendEmail(email.EmailTo, emailSubject, email.EmailBody, email.EmailCc, email.EmailBcc, true, attachments);
            }
            else
            {
                // Wait blocks the caller until the connection attempt and the send finish. A
                // failed connection is logged, not thrown, so the dispatcher still returns true.
                _ddProvider.Connect().ContinueWith((task) =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                    }
                    else
                    {
                        _ddProvider.SendEmail(email.EmailTo, emailSubject, email.EmailBody, email.EmailCc, email.EmailBcc, true, attachments);
                    }
                }).Wait();
            }
        }

        // Executes a custom message action.
        private void executeCustomMessageAction()
        {
            CustomMessageAction msg = (CustomMessageAction)Model;
            // The start flag doubles as the enable or disable value sent to the hub.
            bool enable = msg.IsCustomMessageStart;
            if (_ddProvider.IsConnected())
            {
                _ddProvider.EnableCustomMessage(msg.CustomMessage.Id, enable);
            }
            else
            {
                // Same connect, then act, then block pattern as the email handler; a connection
                // failure is only logged.
                _ddProvider.Connect().ContinueWith((task) =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error setting up the SignalR connection to the Data Dissemination Hub.");
                    }
                    else
                    {
                        _ddProvider.EnableCustomMessage(msg.CustomMessage.Id, enable);
                    }
                }).Wait();
            }
        }


        // Executes a REST API action.
        private async System.Threading.Tasks.Task<bool> executeRestApiAction()
        {
            bool success = false;
            
            try
            {
                RestApiAction apiAction = (RestApiAction)Model;

                Dictionary<string, string> newHeaders = null;
                // The port header is added only when PortID is set. The port is looked up by that
                // ID, and any exception from the lookup is caught below and gives false.
                if (PortID != null)
                {
                    // Add port information as a header to the service call.
                    PortModel portInfo = ReferenceModel.Instance.Ports[(int)PortID];
                    newHeaders = new Dictionary<string, string>();
                    newHeaders.Add("x-callarel-port", JsonConvert.SerializeObject(portInfo));
                }

                _logger.Info("Calling service " + apiAction.URL + " via REST API Trigger Action.");

                // These retry settings are written onto the shared _serviceNoAuth field, so they
                // stay in effect for later calls through it, including the cruise-leg handler that
                // receives the same instance.
                _serviceNoAuth.ImplementRetries = apiAction.ImplementRetries;
                _serviceNoAuth.Retries = apiAction.Retries;
                _serviceNoAuth.RetryPause = apiAction.RetryPause;
                _serviceNoAuth.IncreaseRetryPause = apiAction.IncreaseRetryPause;

                ServiceCallResponse returnValue;

                if (apiAction.IsPOST)
                {
                    _logger.Info("Executing REST API Action: POST to " + apiAction.URL);
                    returnValue = await _serviceNoAuth.CallPostServiceAsync(apiAction.URL, apiAction.DataToPost, newHeaders);
                }
                else
                {
                    _logger.Info("Executing REST API Action: GET from " + apiAction.URL);
                    returnValue = await _serviceNoAuth.CallGetServiceAsync(apiAction.URL, newHeaders);
                }

                // A null response counts as failure. It gets no error entry, only the completion
                // line with an empty IsSuccess.
                success = (object)returnValue != null && returnValue.IsSuccess;

                if (!success && (object)returnValue != null)
                {
                    _logger.Error($"Error in service call {apiAction.URL} -- IsSuccess: {returnValue?.IsSuccess}, Details: {returnValue?.Content}");
                }
                _logger.Info($"Service call {apiAction.URL} complete.  IsSuccess: {returnValue?.IsSuccess}");

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error executing REST API action!");
            }
            // Stays false if anything above threw, including the cast of Model.
            return success;
        }

        // Executes a logging control action.
        private async System.Threading.Tasks.Task<bool> executeLoggingControlAction()
        {
            LoggingControlAction loggingAction = (LoggingControlAction)Model;

            try
            {
                _logger.Info("Executing Logging Control Action: " + loggingAction.IsStart.ToString());

                // The ACQ client is driven first and the QAQC client second. If the ACQ call
                // throws, the QAQC client is never contacted and the method returns false.
                ACQ.WCF.ACQCommandClient client = new ACQ.WCF.ACQCommandClient();
                if (loggingAction.IsStart)
                {
                    await client.StartLoggingAsync();
                }
                else
                {
                    await client.StopLoggingAsync();
                }
                client.Close();

                QAQC.WCF.QAQCCommandClient clientQAQC = new QAQC.WCF.QAQCCommandClient();
                if (loggingAction.IsStart)
                {
                    await clientQAQC.StartLoggingAsync();
                }
                else
                {
                    await clientQAQC.StopLoggingAsync();
                }
                clientQAQC.Close();

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error starting/stopping data logging!");
                return false;
            }
            return true;
        }

        // Executes a mark cruise leg action.
        private async Task<bool> executeMarkCruiseLegAction(System.Threading.CancellationToken cancellationToken)
        {
            MarkCruiseLegAction markLegAction = (MarkCruiseLegAction)Model;
            // A new identifier is generated on every execution and passed to the repository along
            // with the action.
            Guid cruiseActivityID = Guid.NewGuid();

            try
            {
                // If PortID is null, the (int) cast throws InvalidOperationException. It falls
                // into the catch, which logs the error and returns false.
                return await _markCruiseLegActionRepository.MarkCruiseLeg(markLegAction, GeographicPoint, (int)PortID, cruiseActivityID, _serviceNoAuth, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error marking a cruise leg (port movement).");
                return false;
            }
        }

    }
}
