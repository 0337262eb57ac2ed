using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigZip;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NewConfiguration;
using CALLAREL.Parsing;
using CALLAREL.TemplateRepositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace CALLAREL.FsdbSyncClient
{
    /// <summary>
    /// Syncs the ship's releases with the shore FSDB in one direction. A push manager sends each
    /// release the FSDB lacks as an FSDB Push archive; a pull manager downloads each release the
    /// ship lacks as an FSDB Pull archive, imports it, and then makes the newest pulled release the
    /// working configuration and announces it. Releases go oldest first, so each one's previous
    /// release is already on the other side.
    /// </summary>
    public class SyncManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly FsdbSyncType _syncType;
        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly ICallarelFileRepository _fileRepo;
        private readonly IWorkingConfigurationRepository _configRepo;
        private readonly IEditableTemplateRepository _templateRepo;
        private readonly ConfigProvider _configProvider;
        private readonly DataProvider _dataProvider;
        private readonly IObservationParser _parser;

        /// <summary>
        /// Raised whenever a release is added to or removed from ReleasesToSync.
        /// </summary>
        public event EventHandler SyncCountUpdated;

        /// <summary>
        /// Raised after a pulled release has become the working configuration.
        /// </summary>
        public event EventHandler NewWorkingConfigSet;

        public SyncManager(FsdbSyncType syncType, IAppSettingsRepository appSettingsRepo, ICallarelFileRepository fileRepo,
            IWorkingConfigurationRepository configRepo, IEditableTemplateRepository templateRepo, ConfigProvider configProvider,
            DataProvider dataProvider, IObservationParser parser)
        {
            _syncType = syncType;
            _appSettingsRepo = appSettingsRepo;
            _fileRepo = fileRepo;
            _configRepo = configRepo;
            _templateRepo = templateRepo;
            _configProvider = configProvider;
            _dataProvider = dataProvider;
            _parser = parser;
        }

        public List<ReleaseStub> ReleasesToSync { get; } = new List<ReleaseStub>();

        public void AddReleases(List<ReleaseStub> releases)
        {
            if (releases.Count == 0)
                return;
            ReleasesToSync.AddRange(releases);
            SyncCountUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveRelease(ReleaseStub release)
        {
            if (ReleasesToSync.Remove(release))
                SyncCountUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Syncs the listed releases in timestamp order. A fatal error from the other side is
        /// thrown as its FsdbSyncFatalException; any other error ends this run, leaving the
        /// release and the later ones for the next run.
        /// </summary>
        public void RunSync(CancellationToken token)
        {
            ReleaseStub lastPulled = null;
            try
            {
                foreach (var release in ReleasesToSync.OrderBy(r => r, new ByReleaseTimestamp()).ToList())
                {
                    if (token.IsCancellationRequested)
                        break;

                    if (_syncType == FsdbSyncType.Push)
                    {
                        pushRelease(release);
                    }
                    else
                    {
                        pullRelease(release);
                        lastPulled = release;
                    }
                    RemoveRelease(release);
                }
            }
            catch (FsdbSyncFatalException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"FSDB {_syncType} stopped for this run; the remaining releases are synced on the next run.");
            }

            if (lastPulled != null)
            {
                setWorkingConfigurationFromPull(lastPulled);
            }
        }

        /// <summary>
        /// Throws the fatal exception the FSDB Server reported, by its type name (any other name
        /// gives a plain FsdbSyncFatalException). A result without a fatal exception passes.
        /// </summary>
        public static void handleFatalSyncError(IFsdbServerCallResult result, FsdbSyncType syncType)
        {
            if (result == null || result.Success || string.IsNullOrEmpty(result.FatalExceptionType))
                return;

            _logger.Fatal($"The FSDB Server reported a fatal {result.FatalExceptionType} during the FSDB {syncType}:  {result.FatalExceptionMessage}");
            var exceptionType = typeof(FsdbSyncFatalException).Assembly.GetType("CALLAREL.Exceptions." + result.FatalExceptionType);
            if (exceptionType == null || !typeof(FsdbSyncFatalException).IsAssignableFrom(exceptionType))
                exceptionType = typeof(FsdbSyncFatalException);
            throw (FsdbSyncFatalException)Activator.CreateInstance(exceptionType, result.FatalExceptionMessage);
        }

        private void pushRelease(ReleaseStub release)
        {
            var configRelease = _configRepo.GetConfigurationRelease(release.XmlReleaseID);
            var previousRelease = _configRepo.ConfigurationReleases
                .Where(r => r.ReleaseTimestamp < configRelease.ReleaseTimestamp)
                .OrderByDescending(r => r.ReleaseTimestamp).FirstOrDefault();

            _logger.Info($"Pushing release {release.XmlReleaseID} to the FSDB.");
            using (var zip = new ZipFsdbPush(_fileRepo))
            {
                var pushFile = zip.CreateFsdbPushArchive(configRelease, previousRelease);
                try
                {
                    checkFileSize(pushFile);
                    var content = new ByteArrayContent(File.ReadAllBytes(pushFile));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    var response = FsdbSyncClient.FsdbSyncHttpClient.PostAsync($"svc/ImportFsdbPush/{FsdbSyncClient._fsdbServerKey}", content).Result;
                    response.EnsureSuccessStatusCode();
                    checkServerResult(System.Text.Json.JsonSerializer.Deserialize<SyncCallResult>(response.Content.ReadAsStringAsync().Result), release);
                }
                finally
                {
                    File.Delete(pushFile);
                }
            }
        }

        private void pullRelease(ReleaseStub release)
        {
            // The ship's newest release before this one; the FSDB refuses the pull when its own
            // previous release differs.
            var previousID = _configRepo.ConfigurationReleases
                .Where(r => r.ReleaseTimestamp < release.ReleaseTimestamp)
                .OrderByDescending(r => r.ReleaseTimestamp).FirstOrDefault()?.XmlReleaseID ?? Guid.Empty;
            var shipID = _appSettingsRepo.GetCurrentShipID();

            _logger.Info($"Pulling release {release.XmlReleaseID} from the FSDB.");
            var response = FsdbSyncClient.FsdbSyncHttpClient.GetAsync(
                $"svc/GetFsdbPull/{FsdbSyncClient._fsdbServerKey}?shipID={shipID}&xmlReleaseID={release.XmlReleaseID}&previousXmlReleaseID={previousID}").Result;
            response.EnsureSuccessStatusCode();

            // The archive comes back as a zip; a failure comes back as the server's call result.
            if (response.Content.Headers.ContentType?.MediaType != "application/zip")
            {
                checkServerResult(System.Text.Json.JsonSerializer.Deserialize<SyncCallResult>(response.Content.ReadAsStringAsync().Result), release);
                throw new FsdbSyncFileMissingException($"The FSDB Server sent no FSDB Pull file for release {release.XmlReleaseID}.", _syncType.ToString(), release.XmlReleaseID, previousID);
            }

            var pullFile = Path.Combine(Path.GetTempPath(), $"FsdbPull-{release.XmlReleaseID}.zip");
            File.WriteAllBytes(pullFile, response.Content.ReadAsByteArrayAsync().Result);
            try
            {
                checkFileSize(pullFile);
                using (var context = new callarelEntities())
                using (var zip = new ZipFsdbPull(_fileRepo))
                {
                    zip.ImportFsdbPull(pullFile, context);
                }
            }
            finally
            {
                File.Delete(pullFile);
            }
        }

        private void checkFileSize(string syncFile)
        {
            if (!ZipFsdbSync.FsdbSyncFileSizeOk(syncFile, out string errorMessage))
                throw new FsdbSyncFatalException(errorMessage);
        }

        private void checkServerResult(SyncCallResult result, ReleaseStub release)
        {
            handleFatalSyncError(result, _syncType);
            if (!result.Success)
                throw new InvalidOperationException($"The FSDB Server could not complete the FSDB {_syncType} of release {release.XmlReleaseID}.");
        }

        /// <summary>
        /// The pulled release replaces the working configuration (saved as new models, as a Zip
        /// Ship import is), which is then reloaded as published and announced.
        /// </summary>
        private void setWorkingConfigurationFromPull(ReleaseStub release)
        {
            _logger.Info($"Setting the working configuration to the pulled release {release.XmlReleaseID}.");
            _configRepo.ClearWorkingConfiguration();
            var pulledConfiguration = _configRepo.GetDeviceConfiguration(release.XmlReleaseID);
            foreach (var model in pulledConfiguration.ConfigModels.Values)
                model.State = CallarelModelState.Added;
            foreach (var installation in pulledConfiguration.DeviceInstallationModels.Values)
                installation.State = CallarelModelState.Added;
            _configRepo.SetWorkingConfiguration(new WorkingConfigurationModel(pulledConfiguration));
            _configRepo.SaveWorkingConfiguration();
            _configRepo.ReloadWorkingConfigAfterFsdbPull();
            NewWorkingConfigSet?.Invoke(this, EventArgs.Empty);

            new NotifyNewConfiguration(_configRepo, _templateRepo, _configProvider, _dataProvider).NotifyFsdbPull().Wait();
            _parser.ConfigurationChanged();
        }

        /// <summary>
        /// The FSDB Server's answer to a push or pull request.
        /// </summary>
        private class SyncCallResult : IFsdbServerCallResult
        {
            public bool Success { get; set; }
            public string FatalExceptionType { get; set; }
            public string FatalExceptionMessage { get; set; }
        }
    }
}
