/*
 * Runs a data-acquisition runtime from injected input, output, configuration-monitor, resource and
 * auto-detect managers, and exposes commands that mostly forward to them, log any exception and
 * return false instead of throwing. The constructor starts the configuration monitor, initializes
 * inputs and then outputs, hooks resource alerts and raises the process priority. Logging moves
 * through LoggingStatus, and a stop is kept in the app setting Logging.Stopped, so
 * StartLoggingUnlessStopPersistedAsync can decide at startup between a full start and a start
 * without logging outputs. On a CPU alert the most verbose enabled message may be disabled and
 * recorded in _autoTerminatedMessages until RefreshSensorConfiguration enables it again. Dispose
 * then releases every manager in a fixed order.
 */
using NLog;
using CALLAREL.ACQ.Exceptions;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.Exceptions;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.ACQModel.Messages;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.ACQModel.WCF;
using CALLAREL.AppConfiguration;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManager.Client;
using CALLAREL.Parsing;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Unity;

namespace CALLAREL.ACQ
{
	/// <summary>
	/// The container is kept in a static property, so constructing a second ACQ replaces the
	/// container that the first one resolves from.
	/// </summary>
	public sealed class ACQ : IACQCommand, IDisposable
	{
		/// <summary>
		/// StopLogging writes true under this key and StartLoggingAsync writes false, so a stop is
		/// still in force after the process restarts.
		/// </summary>
		private static readonly string LOGGING_STOPPED_SETTING_KEY = "Logging.Stopped";

		/// <summary>
		/// StartLoggingAsync moves Stopped or Stopping to Starting and then Started, and
		/// StopLogging and closeAllInputsAndOutputs move to Stopping and then Stopped.
		/// </summary>
		public enum LoggingStatus
		{
			Starting,
			Started,
			Stopping,
			Stopped
		}

		private readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Receives only start and stop events, under the logger name LoggingControl, apart from
		/// the class logger.
		/// </summary>
		private readonly Logger _loggingControlLogger = LogManager.GetLogger("LoggingControl");

		private InputManager _inputManager;

		private OutputManager _outputManager;

		private CALLAREL.ConfigMonitoring.Client.ConfigMonitor _configMonitor;

		private ResourceManager _resourceManager;

		private AutoDetectServiceMonitor _autodetectMonitor;

		/// <summary>
		/// Starts as Stopped and is written from the Task.Run bodies of the start methods as well
		/// as from the caller's thread.
		/// </summary>
		public LoggingStatus CurrentLoggingStatus { get; private set; } = LoggingStatus.Stopped;

		/// <summary>
		/// IDs of the messages ACQ has disabled itself to reduce CPU load.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, bool> _autoTerminatedMessages = new System.Collections.Concurrent.ConcurrentDictionary<Guid, bool>();

		/// <summary>
		/// InitOutputManager resolves every IOutput registration from it, and
		/// NewSensorConfigurationPublished resolves IObservationParser from it.
		/// </summary>
		internal static IUnityContainer IoCContainer { get; set; }

		public ACQ(IUnityContainer container, InputManager inputManager, OutputManager outputManager, CALLAREL.ConfigMonitoring.Client.ConfigMonitor configMonitor, ResourceManager resourceManager, AutoDetectServiceMonitor autoDetectServiceMonitor)
		{
			IoCContainer = container;
			_configMonitor = configMonitor;
			_inputManager = inputManager;
			_outputManager = outputManager;
			_resourceManager = resourceManager;
			_autodetectMonitor = autoDetectServiceMonitor;
			try
			{
				// Inputs are initialized before outputs, and resource alerts are hooked only after
				// both exist, because the alert handler uses both managers. A failure inside
				// InitializeACQ is already an AcqInitilizationException, and the general catch
				// below wraps it once more.
				InitializeACQ();
				InitializeResourceMonitor();
				Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;
			}
			catch (AggregateException ex)
			{
				foreach (Exception item in ex.InnerExceptions)
				{
					_logger.Fatal(item, "Error encountered during ACQ init!");
				}
				throw new AcqInitilizationException(ex, "Error encountered during initialization of ACQ!");
			}
			catch (Exception ex2)
			{
				_logger.Fatal(ex2, "Error encountered during ACQ init!");
				throw new AcqInitilizationException(ex2, "Error encountered during initialization of ACQ!");
			}
		}

		public bool StartLogging()
		{
			// Blocks the caller until the task finishes. If logging is already Starting or
			// Started, nothing is opened, but the status is still set to Started and true is
			// returned.
			return StartLoggingAsync().GetAwaiter().GetResult();
		}

		public bool StopLogging()
		{
			_logger.Info("Stopping logging - closing all logging outputs.");
			try
			{
				// Only the output manager's logging is stopped, and inputs stay open. If it
				// throws, false is returned, the status stays Stopping and the setting is not
				// written. StartLoggingAsync accepts Stopping as a state to start from.
				CurrentLoggingStatus = LoggingStatus.Stopping;
				_outputManager?.StopLogging();
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error encountered when attempting to close all logging outputs.");
				return false;
			}
			CurrentLoggingStatus = LoggingStatus.Stopped;
			_logger.Info("ACQ logging stopped.");
			_loggingControlLogger.Info("ACQ logging stopped");
			if (!AppSettingsManager.TryAddUpdateAppSetting<bool>(LOGGING_STOPPED_SETTING_KEY, true))
			{
				_logger.Warn("Unable to update app setting " + LOGGING_STOPPED_SETTING_KEY + " to true");
			}
			return true;
		}

		public IEnumerable<Guid> GetAutoTerminatedMessages()
		{
			// Returns a copied list, so later changes to the dictionary do not affect the caller.
			return _autoTerminatedMessages.Keys.ToList();
		}

		/// <summary>
		/// Enables again the messages ACQ disabled itself to reduce CPU load, as the configuration
		/// has them.
		/// </summary>
		public bool RefreshSensorConfiguration()
		{
			try
			{
				// Iterates over a copy of the keys, which allows TryRemove inside the loop. Every
				// ID is removed, even when FindByID finds nothing or the configuration is not a
				// MessageDefinitionModel. Such a message is dropped from tracking without being
				// enabled.
				foreach (Guid msgID in _autoTerminatedMessages.Keys.ToList())
				{
					if (_inputManager.FindByID(msgID, false)?.DetailedConfiguration is MessageDefinitionModel msgDef)
					{
						msgDef.IsEnabled = true;
						_logger.Info($"Message {msgDef.Name} ({msgID}) enabled again after it was disabled to reduce CPU load.");
					}
					_autoTerminatedMessages.TryRemove(msgID, out _);
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error refreshing the sensor configuration.");
				return false;
			}
		}

		public string GetCurrentStateOfLogging()
		{
			return CurrentLoggingStatus.ToString();
		}

		public bool FaultReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds)
		{
			try
			{
				// Only the first SignalROutput is used. If there is none, nothing happens and the
				// result is still true.
				if (_outputManager.Outputs.FirstOrDefault((IOutput o) => o is SignalROutput) is SignalROutput signalROutput)
				{
					signalROutput.SetFaultedReferenceDataSource(messageDefinitionsIds.ToList());
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in FaultReferenceDataSources");
				return false;
			}
		}

		public bool RestoreReferenceDataSources(IEnumerable<Guid> messageDefinitionsIds)
		{
			try
			{
				// Same lookup as FaultReferenceDataSources: without a SignalROutput the call does
				// nothing and still succeeds.
				if (_outputManager.Outputs.FirstOrDefault((IOutput o) => o is SignalROutput) is SignalROutput signalROutput)
				{
					signalROutput.RestoreFaultedReferenceDataSource(messageDefinitionsIds.ToList());
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in RestoreReferenceDataSources");
				return false;
			}
		}

		public bool OnQAQCOperationChange(int operation)
		{
			try
			{
				// The operation code is passed unchanged to the first MySQLOutput and to the first
				// QAQCOutput, and either of them may be absent.
				if (_outputManager.Outputs.FirstOrDefault((IOutput o) => o is MySQLOutput) is MySQLOutput mySQLOutput)
				{
					mySQLOutput.UpdateQAQCOperationStatus(operation);
				}
				if (_outputManager.Outputs.FirstOrDefault((IOutput o) => o is QAQCOutput) is QAQCOutput qAQCOutput)
				{
					qAQCOutput.UpdateQAQCOperationStatus(operation);
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in OnQAQCOperationChange");
				return false;
			}
		}

		public bool ResetDataMetrics()
		{
			try
			{
				// The query is lazy and runs inside the foreach, within the try. Disabled
				// messages, auto-terminated ones included, keep their metrics. A configuration
				// that is not a MessageDefinitionModel makes IsEnabled throw, which returns false.
				var enabledMsgs = _inputManager.Devices.Values.SelectMany(msg => msg.Messages.Values).Where (msg => (((IConfigurable)msg).DetailedConfiguration as MessageDefinitionModel).IsEnabled);
				foreach (IMessageDefinition msg in enabledMsgs)
				{
					msg.Metrics.Reset();
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error resetting data metrics");
				return false;
			}
			return true;
		}

		public bool UpdateManualMessage(Guid msgID, string data, DateTime timestamp)
		{
			try
			{
				// Data is terminated before it is parsed: "A,1" becomes "A,1\r\n", while "A,1\n"
				// is left alone. ProcessMessage takes data by ref, so the failure logs below show
				// the processed value.
				if (!data.EndsWith("\n"))
				{
					data += "\r\n";
				}
				IConfigurable config = _inputManager.FindByID(msgID, false);
				// First throws if the message has no OwnedBy relationship, and a null FindByID
				// result throws on access. Both are caught below and give false. Only messages
				// owned by a ManualInterfaceModel whose interface is Open accept data.
				ManualInterfaceModel manualInterfaceModel = config.DetailedConfiguration.Relationships.First((RelationshipModel r) => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as ManualInterfaceModel;
				if (manualInterfaceModel != null)
				{
					if ((_inputManager.FindByID(manualInterfaceModel.ID, false) as ISensorInterface).OpenState != BaseSensorInterface.OpenStates.Open)
					{
						_logger.Warn("Error attempting to set data for a manual interface, sensor interface is not in 'Open' state and so logging is disabled");
						return false;
					}
					// Both branches run ProcessMessage with assignment tests on, and a false
					// result means the data did not match the message definition.
					if (config is NMEA183Message)
					{
						if (!((BaseMessage)(config as NMEA183Message)).ProcessMessage(ref data, timestamp, conductAssignmentTests: true))
						{
							_logger.Error("Error attempting to set data for a manual interface, data does not match against message definition.  MsgID: {0}   Data: {1}", msgID, data);
							return false;
						}
					}
					else if (!(config as BaseMessage).ProcessMessage(ref data, timestamp, conductAssignmentTests: true))
					{
						_logger.Error("Error attempting to set data for a manual interface, data does not match against message definition.  MsgID: {0}   Data: {1}", msgID, data);
						return false;
					}
				}
				else
				{
					_logger.Error("Attempt to set data manually for a message not under a Manual Interface! MsgID: {0}  Data: {1}", msgID, data);
					return false;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error attempting to set data for a manual interface.  MsgID: {0}   Data: {1}", new object[2] { msgID, data });
				return false;
			}
			return true;
		}

		public bool NewSensorConfigurationPublished(CALLAREL.DataManager.Client.Consumer.PublishedConfigurationArgs e)
		{
			try
			{
				_logger.Info("ACQ has been notified of a new sensor configuration and is initializing changes.");
				// Steps run in order: reload the configuration, notify the parser, rebuild inputs
				// from the published args, then refresh outputs. If a later step throws, the
				// earlier ones stay applied and false is returned.
				_configMonitor.LoadLatestConfiguration();
				IoCContainer.Resolve<IObservationParser>().ConfigurationChanged();
				_inputManager.Initialize(e);
				_outputManager.RefreshFromConfig(e);
				_logger.Info("New sensor configuration has finished being incorporated into ACQ runtime.");
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error encountered handling a new configuration publish.  New configuration XmlReleaseID: {0}", new object[1] { e.XmlReleaseId });
				return false;
			}
			return true;
		}

		public Task<bool> StartLoggingAsync()
		{
			_logger.Trace("Starting logging - opening all inputs and outputs.");
			return Task.Run(delegate
			{
				try
				{
					// Outputs are opened before inputs.
					if (CurrentLoggingStatus == LoggingStatus.Stopped || CurrentLoggingStatus == LoggingStatus.Stopping)
					{
						CurrentLoggingStatus = LoggingStatus.Starting;
						_outputManager.Open();
						_inputManager.OpenAll();
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error encountered when attempting to start logging.");
					// A failed start closes everything, which normally leaves the status Stopped,
					// and the persisted setting is not changed.
					closeAllInputsAndOutputs();
					return false;
				}
				CurrentLoggingStatus = LoggingStatus.Started;
				if (!AppSettingsManager.TryAddUpdateAppSetting<bool>(LOGGING_STOPPED_SETTING_KEY, false))
				{
					_logger.Warn("Unable to update app setting " + LOGGING_STOPPED_SETTING_KEY + " to false");
				}
				_logger.Info("ACQ logging started.");
				_loggingControlLogger.Info("ACQ logging started");
				return true;
			});
		}

		private Task<bool> startWithoutLogging()
		{
			_logger.Trace("Starting without logging - opening all inputs and only the non-logging outputs.");
			return Task.Run(delegate
			{
				try
				{
					// Opens only the non-logging outputs, then all inputs. The status never passes
					// through Starting and is forced to Stopped if it holds anything else.
					_outputManager.OpenWithoutLogging();
					_inputManager.OpenAll();
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Error encountered when attempting to start without logging.");
					closeAllInputsAndOutputs();
					return false;
				}
				if (CurrentLoggingStatus != LoggingStatus.Stopped)
				{
					_logger.Warn($"Started ACQ without logging, but CurrentLoggingStatus is {CurrentLoggingStatus}!  Setting status to LoggingStatus.Stopped");
					CurrentLoggingStatus = LoggingStatus.Stopped;
				}
				_logger.Info("ACQ started without logging.");
				_loggingControlLogger.Info("ACQ started without logging.");
				return true;
			});
		}

		public async Task StartLoggingUnlessStopPersistedAsync()
		{
			// Only a true value skips the logging outputs. A missing or invalid setting is just
			// warned about.
			if (!AppSettingsManager.TryGetSetting<bool>(LOGGING_STOPPED_SETTING_KEY, out var typedValue))
			{
				_logger.Warn("App setting with key " + LOGGING_STOPPED_SETTING_KEY + " either not found or is not a valid boolean value.  Using the default value of false.");
			}
			if (typedValue)
			{
				_logger.Info("Starting Acquisition Service without opening Logging outputs because logging has been disabled.");
				// The task's bool result is discarded in both branches, so a failed start shows
				// only in the log.
				await startWithoutLogging();
			}
			else
			{
				_logger.Info("Starting Acquisition Service logging.");
				await StartLoggingAsync();
			}
		}

		private void InitializeACQ()
		{
			try
			{
				_logger.Info("Initializing ACQ.");
				InitConfigMonitor();
				InitInputManager();
				InitOutputManager();
				_logger.Info("ACQ initialization complete");
			}
			catch (DerivedCalculationCompilerException ex)
			{
				// Equation compile errors get their own fatal message before being wrapped like
				// any other failure.
				_logger.Fatal(ex, "Unable to create ACQ object. Derived equation compile error.");
				throw new AcqInitilizationException(ex, "Error encountered during initialization of ACQ!");
			}
			catch (Exception ex2)
			{
				_logger.Fatal(ex2, "Unable to create ACQ object!");
				throw new AcqInitilizationException(ex2, "Error encountered during initialization of ACQ!");
			}
		}

		private void InitializeResourceMonitor()
		{
			// Without a resource manager there is no CPU or RAM monitoring. The handler is
			// attached before Start, so the first alert has a subscriber.
			if (_resourceManager != null)
			{
				_resourceManager.ThresholdAlert += OnResourceThresholdAlert;
				_resourceManager.Start();
			}
		}

		private void InitConfigMonitor()
		{
			_logger.Trace("Initializing configuration monitor");
			_configMonitor.Start();
		}

		private void InitInputManager()
		{
			_logger.Trace("Initializing input manager");
			_inputManager.Initialize(null);
		}

		private void InitOutputManager()
		{
			_logger.Trace("Initializing output manager");
			_outputManager.Initialize(IoCContainer.ResolveAll<IOutput>());
		}

		private void OnResourceThresholdAlert(object sender, ResourceManager.ResourceThresholdAlertArgs args)
		{
			// Monitoring is stopped while the alert is handled so the same threshold does not
			// raise again mid-handling; the finally restarts it on every path, the early returns
			// and an escaping exception included, and otherwise after the 2000 ms pause at the end.
			_resourceManager.Stop();
			try
			{
				// Within two minutes of process start, for example 90 s (TotalMinutes 1.5), the
				// SignalR output is reset with 15000 and nothing else is done. After that, a hub
				// that cannot be reached leads to the same reset. Otherwise the most verbose
				// enabled message is blamed.
				if (args.Resource == ResourceManager.SystemResource.CPU)
				{
					TimeSpan timeSpan = DateTime.Now - Process.GetCurrentProcess().StartTime;
					if (timeSpan.TotalMinutes < 2.0)
					{
						_logger.Warn("Attempting to resolve CPU usage by resetting SignalR output (within initialization deadline)");
						_outputManager.ResetSignalR(15000);
						return;
					}
					try
					{
						// Probes the hub base URL with a 5000 ms timeout. Only a WebException
						// counts as unreachable, and any other exception leaves the handler
						// through the finally.
						WebRequest webRequest = WebRequest.Create(ConfigurationManager.AppSettings["ACQ.HubBaseUrl"]);
						webRequest.Timeout = 5000;
						webRequest.GetResponse().Dispose();
					}
					catch (WebException)
					{
						_logger.Warn("Attempting to resolve CPU usage by resetting SignalR output (unable to reach hub base URL)");
						_outputManager.ResetSignalR(15000);
						return;
					}
					// Aggregate without a seed throws on an empty sequence, so when no message is
					// enabled this exception leaves the handler.
					IMessageDefinition mostVerboseMessage = GetMostVerboseMessage();
					string message = "Recommend turning off logging for message to reduce CPU load.";
					if (!args.IsWarning)
					{
						(((IConfigurable)mostVerboseMessage).DetailedConfiguration as MessageDefinitionModel).IsEnabled = false;
						_autoTerminatedMessages[((IConfigurable)mostVerboseMessage).DetailedConfiguration.ID] = true;
						message = "** ACQ is actively attempting to reduce CPU load by automatically DISABLING LOGGING for message.  It will not resume logging this data until you manually re-enable it! **";
					}
					string text = "  Message Name: " + ((IConfigurable)mostVerboseMessage).DetailedConfiguration.Name + $"  -  ID: {((IConfigurable)mostVerboseMessage).DetailedConfiguration.ID}" + $"  -  Verbosity Rating: {mostVerboseMessage.Metrics.VerbosityRating}" + $"  -  Data Received: {mostVerboseMessage.Metrics.AmountOfDataReceived} bytes";
					message += text;
					_logger.Warn(message);
					// The second argument is true only for non-warning alerts, while the RAM
					// branch always passes true.
					_resourceManager.SendResourceIssueNotifications(message, !args.IsWarning);
				}
				else if (args.Resource == ResourceManager.SystemResource.RAM)
				{
					string text2 = "System memory is getting low!";
					_resourceManager.SendResourceIssueNotifications(text2, emailShip: true);
					_logger.Warn(text2);
				}
				// Only paths that do not return early reach this pause before monitoring restarts.
				Thread.Sleep(2000);
			}
			finally
			{
				_resourceManager.Start();
			}
		}

		private IMessageDefinition GetMostVerboseMessage()
		{
			// Considers enabled messages across all devices. Ties keep the earlier message,
			// because <= returns curMax: with ratings 3, 5, 5 the first message rated 5 is
			// returned.
			return (from msg in _inputManager.Devices.Values.SelectMany((ISensorInterface msg) => msg.Messages.Values)
					where (((IConfigurable)msg).DetailedConfiguration as MessageDefinitionModel).IsEnabled
					select msg).Aggregate(delegate (IMessageDefinition curMax, IMessageDefinition x)
					{
						if (curMax != null)
						{
							if (x.Metrics.VerbosityRating <= curMax.Metrics.VerbosityRating)
							{
								return curMax;
							}
							return x;
						}
						return x;
					});
		}

		/// <summary>
		/// Closes inputs before outputs, the reverse of the start order. If closing throws, the
		/// error is only logged and the status stays Stopping.
		/// </summary>
		public void closeAllInputsAndOutputs()
		{
			_logger.Info("Closing all inputs and outputs");
			try
			{
				CurrentLoggingStatus = LoggingStatus.Stopping;
				_inputManager?.CloseAll();
				_outputManager?.Close();
				CurrentLoggingStatus = LoggingStatus.Stopped;
				_logger.Info("ACQ logging stopped.");
				_loggingControlLogger.Info("ACQ logging stopped");
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error encountered when closing all inputs and outputs");
			}
		}

		public void Dispose()
		{
			// Inputs and outputs are closed first, then each manager is released in its own
			// try/finally that nulls the field. A second Dispose therefore finds every field null
			// and only logs. Neither the status nor the persisted setting is changed.
			_logger.Info("Disposing of ACQ.");
			try
			{
				_inputManager?.CloseAll();
				_outputManager?.Close();
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error encountered when attempting to close all inputs and outputs");
			}
			if (_resourceManager != null)
			{
				try
				{
					// Unhooked first so no new alert reaches OnResourceThresholdAlert, which uses
					// the output and input managers disposed below.
					_resourceManager.ThresholdAlert -= OnResourceThresholdAlert;
					_resourceManager.Stop();
					_resourceManager.Dispose();
				}
				catch (Exception ex2)
				{
					_logger.Error(ex2, "Error disposing of ACQ resource manager!");
				}
				finally
				{
					_resourceManager = null;
				}
			}
			if (_configMonitor != null)
			{
				try
				{
					_configMonitor.Stop();
					_configMonitor.Dispose();
				}
				catch (Exception ex3)
				{
					_logger.Error(ex3, "Error disposing of ACQ configuration monitor!");
				}
				finally
				{
					_configMonitor = null;
				}
			}
			if (_outputManager != null)
			{
				try
				{
					// The output manager is closed a second time here, after the close at the top,
					// and then disposed.
					_outputManager.Close();
					_outputManager.Dispose();
				}
				catch (Exception ex4)
				{
					_logger.Error(ex4, "Error disposing of ACQ output manager!");
				}
				finally
				{
					_outputManager = null;
				}
			}
			if (_inputManager != null)
			{
				try
				{
					_inputManager.Dispose();
				}
				catch (Exception ex5)
				{
					_logger.Error(ex5, "Error disposing of ACQ input manager!");
				}
				finally
				{
					_inputManager = null;
				}
			}
			if (_autodetectMonitor != null)
			{
				try
				{
					_autodetectMonitor.Dispose();
				}
				catch (Exception ex6)
				{
					_logger.Error(ex6, "Error disposing of ACQ's AutoDetectionService monitor!");
				}
				finally
				{
					_autodetectMonitor = null;
				}
			}
		}
	}
}
