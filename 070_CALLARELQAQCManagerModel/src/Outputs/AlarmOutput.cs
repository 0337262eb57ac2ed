/*
 * Turns quality observations into hub notifications. Open builds a NotificationProvider from the
 * QAQC.HubBaseUrl app setting and connects it in the background. Once connected, each Write maps
 * the observation to a text value and sends one NotificationMessage for each alert of the quality
 * definition attached to the configuration. IsOpen becomes true only after the asynchronous
 * connect succeeds, so writes made before then are silently dropped. Close and Dispose use the
 * provider created in Open, so Open must run first, and StopLogging never closes this output
 * because IsLoggingOutput is false.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using NLog;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.Exceptions;
using CALLAREL.NotificationModel;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQCManagerModel.Outputs
{
	public class AlarmOutput : IOutput
	{
		/// <summary>
		/// Set by the background connect task and read by Write on other threads; stays false until
		/// Connect completes.
		/// </summary>
		public bool IsOpen { get; private set; }
		private NotificationProvider _provider;
		private NLog.Logger _logger = LogManager.GetCurrentClassLogger();
		public bool IsLoggingOutput { get { return false; } }

		public AlarmOutput()
		{
			IsOpen = false;
		}

		public void Open()
		{
			var uri = ConfigurationManager.AppSettings["QAQC.HubBaseUrl"];
			_provider = new NotificationProvider("QAQC.AlarmOutput", uri, "NotificationHub");

			_provider.ConnectionClosed += () => LogConnectionProblem("Connection unexpectedly closed");
			_provider.ConnectionError += e => LogConnectionProblem("Connection error: " + e);

			// Connect runs off the caller's thread so Open returns at once; a
			// CALLARELHubConnectionException is logged and rethrown inside the task, and IsOpen
			// stays false.
			Task.Run(async () =>
						{
							try
							{
								await _provider.Connect();
								IsOpen = true;
							}
							catch (CALLARELHubConnectionException se)
							{
								_logger.Error(se);
								throw;
							}
						});
		}

		public void Close()
		{
			// Clearing IsOpen before cancelling makes later Write calls skip the provider.
			IsOpen = false;
			_provider.Cancel();
		}
		public void Dispose()
		{
			_provider.Dispose();
		}

		public void Write(StringObservation message, IConfigurable cfg)
		{
			if (IsOpen)
			{
				// A configuration whose DetailedConfiguration is not a QualityDefinition sends
				// nothing, though the value is still worked out.
				QualityDefinition qualityDefinition = cfg.DetailedConfiguration as QualityDefinition;
				// A QualityMessageObservation whose severity is not Alarm, Error or Warning keeps
				// this value and is reported as Normal; any other observation uses its own
				// AsValueString.
				string value = "Normal";
				if (message is QualityMessageObservation)
				{
					switch (((QualityMessageObservation)message).Severity)
					{
						case (int)QualitySeverities.Alarm:
							value = QualitySeverities.Alarm.ToString();
							break;
						case (int)QualitySeverities.Error:
							value = QualitySeverities.Error.ToString();
							break;
						case (int)QualitySeverities.Warning:
							value = QualitySeverities.Warning.ToString();
							break;
						default:
							break;
					}
				}
				else
					value = message.AsValueString;

				if (qualityDefinition != null)
				{
					foreach (QualityAlert alert in qualityDefinition.QualityAlerts)
					{
						NotificationDisplayStyle displayStyle = NotificationDisplayStyle.NOTIFY;
						// In this overload only PopUp alerts get a pop-up box; every other alert
						// type, Audible included, becomes a plain notification.
						if (alert.QualityAlertType.QualityAlertTypeId == (int)QualityAlertTypes.PopUp)
						{
							displayStyle = NotificationDisplayStyle.POPUPBOX;
						}
						var notification = new NotificationMessage(
							qualityDefinition.DisplayName, value,
							displayStyle);
						_provider.SendNewNotification(notification);
					}
				}
			}
		}

		public void Write(QualityMessageObservation message, IConfigurable cfg)
		{
			if (IsOpen)
			{
				QualityDefinition qualityDefinition = cfg.DetailedConfiguration as QualityDefinition;
				string value = "Normal";
				// Same severity mapping as the StringObservation overload, with Normal for any
				// unmatched severity.
				switch (message.Severity)
				{
					case (int)QualitySeverities.Alarm:
						value = QualitySeverities.Alarm.ToString();
						break;
					case (int)QualitySeverities.Error:
						value = QualitySeverities.Error.ToString();
						break;
					case (int)QualitySeverities.Warning:
						value = QualitySeverities.Warning.ToString();
						break;
				}
				if (qualityDefinition != null)
				{
					foreach (QualityAlert alert in qualityDefinition.QualityAlerts)
					{
						NotificationDisplayStyle displayStyle;
						// Unlike the StringObservation overload, Audible alerts get the AUDIO
						// style; one notification is sent per alert, so a definition with two
						// alerts yields two messages.
						if (alert.QualityAlertType.QualityAlertTypeId == (int)QualityAlertTypes.PopUp)
							displayStyle = NotificationDisplayStyle.POPUPBOX;
						else if (alert.QualityAlertType.QualityAlertTypeId == (int)QualityAlertTypes.Audible)
							displayStyle = NotificationDisplayStyle.AUDIO;
						else
							displayStyle = NotificationDisplayStyle.NOTIFY;


						var notification = new NotificationMessage(qualityDefinition.DisplayName, value, displayStyle);
						_provider.SendNewNotification(notification);
					}
				}
			}
		}

		public void RefreshFromConfig(PublishedConfigurationArgs e) { }

		public void StopLogging()
		{
			if (IsLoggingOutput)
				Close();
		}

		private void LogConnectionProblem(string description)
		{
			_logger.Error("Error from Notification Hub provider: {0}", description);
		}

		private void LogFailedQueueCall(FailedQueuedCallEventArgs args)
		{
			_logger.Fatal(args.Exception, "Unable to send notification observation to Notification hub via {0} with arguments {1} due to {2}",
						   args.Method, string.Join(",", args.Arguments), args.Message);
		}
	}
}
