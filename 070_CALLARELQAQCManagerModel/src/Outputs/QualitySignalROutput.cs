/*
 * Forwards string and quality observations to the QAQC hub through a QAQCProvider. Open builds the
 * provider from the QAQC.HubBaseUrl setting, the injected parser and the repository's quality
 * definitions as they stand at that moment. The connection is made in a background task, and
 * IsOpen turns true only when it succeeds; both Write overloads drop observations until then.
 * Connection problems and failed queued calls from the provider go to the logger.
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
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Exceptions;

namespace CALLAREL.QAQCManagerModel.Outputs
{
	public class QualitySignalROutput : IOutput
	{
		public bool IsOpen { get; private set; }
		private QAQCProvider _provider;
		private NLog.Logger _logger = LogManager.GetCurrentClassLogger();
		private IQAQCDefinitionRepository _qaqcRepository;
		private readonly IObservationParser _parser;
		public bool IsLoggingOutput { get { return false; } }

		public QualitySignalROutput(IQAQCDefinitionRepository qaqcRepo, IObservationParser parser)
		{
			_qaqcRepository = qaqcRepo;
			_parser = parser;
			IsOpen = false;
		}

		public void Open()
		{
			var uri = ConfigurationManager.AppSettings["QAQC.HubBaseUrl"];
			var qualityDefinitions = _qaqcRepository.QualityDefinitions;
			// Definitions are read once here, and RefreshFromConfig does nothing, so a later
			// change reaches the provider only through a new Open.
			_provider = new QAQCProvider(_parser, qualityDefinitions, "QAQC.QualitySignalROutput", uri, "QAQCHub");
			
			_provider.ConnectionClosed += () => LogConnectionProblem("Connection unexpectedly closed");
			_provider.ConnectionError += e => LogConnectionProblem(string.Format("Connection error: {0}", e));
			// Logs at Fatal level with the method, its comma-joined arguments and the reason.
			_provider.FailedQueuedCall += LogFailedQueueCall;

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
			IsOpen = false;
			// Open must have run first, since _provider is assigned only there.
			_provider.Cancel();
		}
		public void Dispose()
		{
			_provider.Dispose();
		}

		public void Write(StringObservation message, IConfigurable cfg)
		{
			if (IsOpen)
				_provider.InvokeObservation(message);
		}
		public void Write(QualityMessageObservation message, IConfigurable cfg)
		{
			if (IsOpen)
				_provider.InvokeObservation(message);
		}

		public void RefreshFromConfig(PublishedConfigurationArgs e) { }

		public void StopLogging()
		{
			// IsLoggingOutput is always false, so this never closes the output.
			if (IsLoggingOutput)
				Close();
		}

		private void LogConnectionProblem(string description)
		{
			_logger.Error("Error from QAQC Hub provider: {0}", description);
		}

		private void LogFailedQueueCall(FailedQueuedCallEventArgs args)
		{
			_logger.Fatal(args.Exception, "Unable to send QAQC observation to QAQC hub via {0} with arguments {1} due to {2}",
						   args.Method, string.Join(",", args.Arguments), args.Message);
		}


	}
}
