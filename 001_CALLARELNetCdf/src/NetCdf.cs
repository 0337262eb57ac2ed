/*
 * Exposes the export and streaming operations as a WCF service, passing each call on to the export
 * repository, export manager, stream manager, file handler or raw file extractor. Construction
 * opens the export and stream managers and subscribes to configuration publications, so the
 * instance is live once built; Dispose disposes both managers. Creating a job first saves it
 * through the repository so it has an id, then hands it to the export manager's queue.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.NetCdf.Extraction;
using CALLAREL.NetCdf.Models.WCF;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.NetCdf.ViewModel;
using CALLAREL.Parsing;
using System;
using System.ServiceModel;
using Unity;

namespace CALLAREL.NetCdf
{
    /// <summary>
    /// One instance serves every WCF call; the service host is given this instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class NetCdf : INetCdfCommand, IDisposable
    {
        /// <summary>
        /// Static, so every instance uses the container given to the most recently constructed one;
        /// Initialize resolves from it.
        /// </summary>
        internal static IUnityContainer IUnityContainer;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly INetCdfExportRepository _exportRepository;
        private readonly IExportManager _exportManager;
        private readonly StreamManager _streamManager;
        private readonly NetCdfExportFileHandler _exportFileHandler;
        private readonly RawFileExtractor _rawFileExtractor;
        private bool _disposed = false;

        public NetCdf(IUnityContainer container, 
            INetCdfExportRepository exportRepository, 
            IExportManager exportManager, 
            StreamManager streamManager,
            NetCdfExportFileHandler exportFileHandler,
            RawFileExtractor rawFileExtractor)
        {
            IUnityContainer = container;
            _exportRepository = exportRepository;
            _exportManager = exportManager;
            _streamManager = streamManager;
            _exportFileHandler = exportFileHandler;
            _rawFileExtractor = rawFileExtractor;

            // Initialize reads the container field, so it must run after that assignment.
            Initialize();
        }

        private void Initialize()
        {
            _exportManager.Open();
            _streamManager.Open();

            var configMonitor = IUnityContainer.Resolve<ConfigMonitor>();
            // On each published configuration, a parser is resolved from the container and told
            // that the configuration changed.
            configMonitor.OnConfigurationPublished += (s, e) =>
            {
                IUnityContainer.Resolve<IObservationParser>().ConfigurationChanged();
            };
        }

        public ExportViewModel CreateExportJob(CreateExportContract exportContract)
        {
            // AddOrUpdate returns the saved record; its id is the key the export manager uses for
            // cancellation and duplicate checks.
            var data = _exportRepository.AddOrUpdate(exportContract.ConvertToDBModel());

            // Export's result is discarded; the view model is built from the saved record either
            // way.
            _exportManager.Export(data);

            return ExportViewModel.Create(data);
        }

        public double? GetExportJobProgress(int id)
        {
            return _exportRepository.GetExportProgress(id);
        }

        public bool CancelExportJob(int id)
        {
            // Returns false only when the id is neither held by the manager nor found in the
            // repository.
            return _exportManager.CancelExport(id);
        }

        public bool StreamObservation(MessageContract observation)
        {
            return _streamManager.Stream(observation.ConvertToMessage());
        }

        public string GetExportFilePath(int id)
        {
            return _exportFileHandler.GetFullOutputFilePath(id);
        }

        public string ExportRawFiles(RawFileExportContract exportJob)
        {
            return _rawFileExtractor.Extract(exportJob);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if(disposing)
            {
                // Disposing the export manager runs its Close, which can block for about 60
                // seconds while running exports are cancelled.
                _exportManager.Dispose();
                _streamManager.Dispose();

                _logger.Info($"Disposing of {nameof(NetCdf)} command handler");
            }
            _disposed = true;
        }
    }
}
