/*
 * Runs a background loop that keeps a ship's configuration releases in step with a shore server,
 * and reads that server's legacy-formatted JSON dates. The constructor connects to the ConfigHub
 * and builds a push and a pull SyncManager. StartContinuousSync launches runFsdbSync on a worker
 * task. Each pass posts the deployed releases to the server and reconciles both managers' release
 * lists with its answer. It then runs push before pull and sleeps until the next pass, reporting
 * progress and errors to the UI through the ConfigHub. IsSyncing and the shared cancellation
 * source let stop, restart and dispose wait for the loop to exit.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.ConfigZip;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.Parsing;
using CALLAREL.TemplateRepositories;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.FsdbSyncClient
{
    /// <summary>
    /// Owns the sync loop, its cancellation source and the two SyncManagers, and relays their
    /// events to the ConfigHub; dispose it to stop the loop and release the monitor and config
    /// provider.
    /// </summary>
    public class FsdbSyncClient  : IDisposable
    {
        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private int _syncRunInterval = 30 * 60 * 1000;  //1,800,000 == 30 minutes

        /// <summary>
        /// Shared by every instance and every call for the life of the process; its base address
        /// and 20-minute timeout are set once in the static constructor.
        /// </summary>
        internal static readonly HttpClient FsdbSyncHttpClient;

        private IAppSettingsRepository _appSettingsRepo;
        private ICallarelFileRepository _fileRepo;
        private IWorkingConfigurationRepository _configRepo;
        protected FsdbSyncMonitor _fsdbSyncMonitor;

        private IObservationParser _parser;

        /// <summary>
        /// Sent as the last path segment of each GetStatus call.
        /// </summary>
        internal static readonly Guid _fsdbServerKey = Guid.Parse("ba8f68b0-44e8-477b-affe-5df292dbb484");

        // cancellation manager for async tasks
        private CancellationTokenSource _cancellationTokenSource;

        private SyncManager _pushManager;
        private SyncManager _pullManager;

        private ConfigProvider _configProvider;
        private DataProvider _dataProvider;

        /// <summary>
        /// Runs once, before the first use of the type, and reads the shore URL from the database.
        /// If the setting row is absent, baseUrl is null and no base address is set on the shared
        /// client.
        /// </summary>
        static FsdbSyncClient()
        {
            FsdbSyncHttpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(20)
            };

            string baseUrl = "";
            using (var con = new callarelEntities())
            {
                baseUrl = con.app_settings.Find("ShoreWebBaseUrl")?.setting_value;                
            }
            if (baseUrl != null)
            {
                // Without the trailing slash, resolving the relative "svc/GetStatus/..." path
                // would replace the base URL's last segment instead of appending to it.
                var baseUrlWithSlash = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
                FsdbSyncHttpClient.BaseAddress = new Uri(baseUrlWithSlash);
            }
        }

        // Constructor
        public FsdbSyncClient(IAppSettingsRepository appSettingsRepo
            , ICallarelFileRepository fileRepo
            , IWorkingConfigurationRepository configRepo
            , IReferenceDataSources refDataSources
            , IEditableTemplateRepository templateRepo
            , FsdbSyncMonitor fsdbSyncMonitor
            , IDataManager dataManager
            , IObservationParser parser)
        {
            _appSettingsRepo = appSettingsRepo;

            // When the subsystem is disabled the constructor returns here, so the repositories,
            // providers and managers stay null and only _appSettingsRepo is set;
            // StartContinuousSync checks the same setting again and returns before using them.
            bool fsdbEnabled = bool.Parse(_appSettingsRepo.GetApplicationSetting("SubsystemEnabled_FSDB"));
            if (fsdbEnabled == false)
            {
                _logger.Warn("FSDB subsytem not enabled.  Will not initialize subsystem.");
                return;
            }

            _logger.Trace("Initializing FSDB Sync Client");

            _fileRepo = fileRepo;
            _configRepo = configRepo;
            _fsdbSyncMonitor = fsdbSyncMonitor;
            _fsdbSyncMonitor.Start();
            // A run request from the monitor restarts the loop through runFsdbSyncRequested, so
            // this handler is removed in Dispose.
            _fsdbSyncMonitor.RunFsdbSyncRequested += runFsdbSyncRequested;

            _cancellationTokenSource = new CancellationTokenSource();

            _configProvider = new ConfigProvider("FsdbSyncClient.FsdbSyncClient", ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "ConfigHub");
            _dataProvider = new DataProvider(dataManager, refDataSources, "FsdbSyncClient.FsdbSyncClient", ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "DataHub");

            _parser = parser;            

            Task connectTask;
            try
            {
                _logger.Trace("Connecting to ConfigProvider");
                // The connection runs while the managers are built and is awaited at the end of
                // the constructor; only exceptions thrown synchronously by Connect are caught
                // here, and a faulted connection surfaces from Wait below as an
                // AggregateException.
                connectTask = _configProvider.Connect();
            }
            catch (CALLARELHubConnectionException sce)
            {
                _logger.Error(sce);
                throw sce;
            }

            // instantiate the sync managers
            _pushManager = new SyncManager(FsdbSyncType.Push, _appSettingsRepo, _fileRepo, configRepo, templateRepo, _configProvider, _dataProvider, _parser);
            _pullManager = new SyncManager(FsdbSyncType.Pull, _appSettingsRepo, _fileRepo, configRepo, templateRepo, _configProvider, _dataProvider, _parser);

            // setup the hub notifications of sync processes
            _pushManager.SyncCountUpdated += handleSyncCountUpdatedEvent;
            _pullManager.SyncCountUpdated += handleSyncCountUpdatedEvent;
            // Only the pull manager raises NewWorkingConfigSet; both managers report count changes
            // through the same handler.
            _pullManager.NewWorkingConfigSet += handleNewWorkingConfigSetEvent;

            // Confirm the run interval, if any
            if (ConfigurationManager.AppSettings["FsdbSyncRunInterval"] != null)
            {
                // The setting is in seconds, so "60" gives 60 * 1000 = 60,000 ms between passes.
                _syncRunInterval = int.Parse(ConfigurationManager.AppSettings["FsdbSyncRunInterval"]) * 1000;
            }

            connectTask.Wait();

            _logger.Trace("FSDB Sync Client initialized.");
        }

        public bool IsSyncing
        {
            get; private set;
        }

        /// <summary>
        /// Each start gets a fresh cancellation source, and the loop runs fire-and-forget on the
        /// thread pool. Errors inside runFsdbSync are handled there, so the catch below sees only
        /// failures to start the task.
        /// </summary>
        public void StartContinuousSync()
        {
            bool fsdbEnabled = bool.Parse(_appSettingsRepo.GetApplicationSetting("SubsystemEnabled_FSDB"));
            if (fsdbEnabled == false)
            {
                _logger.Warn("FSDB subsytem not enabled.  Cannot start subsystem.");
                return;
            }

            try
            {
                _logger.Info("Starting the FSDB continuous sync process.");
                IsSyncing = true;
                _cancellationTokenSource = new CancellationTokenSource();
                Task.Run(() => runFsdbSync(_cancellationTokenSource.Token));
            }
            catch (Exception ex)
            {
                IsSyncing = false;
                _logger.Error(ex, "Error encountered when attempting to start FSDB Sync task.");
                throw ex;
            }
        }

        /// <summary>
        /// Blocks the caller, polling every 100 ms, until the finally block of runFsdbSync clears
        /// IsSyncing. It returns at once when no loop is running.
        /// </summary>
        public void StopContinuousSync()
        {
            if (IsSyncing == false)
                return;

            _logger.Info("Cancelling the FSDB continuous sync process.");
            _cancellationTokenSource.Cancel();

            while (IsSyncing)
            {
                Task.Delay(100).Wait();
            }
        }

        /// <summary>
        /// One pass notifies the UI, fetches the server's state and reconciles the managers' lists.
        /// It then runs push before pull and sleeps for _syncRunInterval. Cancellation is checked
        /// after the server call and after both runs. A return from inside the try still goes
        /// through the finally, so IsSyncing is cleared on every exit path.
        /// </summary>
        private void runFsdbSync(CancellationToken token)
        {
            string webNotificationMessage = "";

            try
            {
                _logger.Info("Starting continuous FSDB Sync process.");
                while (token.IsCancellationRequested == false)
                {

                    // Notify UI, if any, of Sync Run start
                    try
                    {
                        _logger.Trace("Invoking FsdbSyncRunStart on the ConfigHub");
                        _configProvider.InvokeFsdbSyncRunStart();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Unable to notify UI of FSDB Sync Run start on the ConfigHub.");
                    }

                    // Call the Server to determine what we need to do
                    var stateFromServer = getSyncState();
                    _logger.Info($"Sync state retrieved from the FSDB Server.  There are {stateFromServer.ReleasesToPush?.Count} releases to push to the FSDB and {stateFromServer.ReleasesToPull?.Count} releases to pull from the FSDB.");

                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Sync the client's collection with the server's
                    syncClientCollectionsWithFsdb(stateFromServer);

                    // Perform the synchronization tasks
                    _pushManager.RunSync(token);
                    _pullManager.RunSync(token);

                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Notify UI, if any, of Sync Run completion
                    try
                    {
                        _logger.Trace("Invoking FsdbSyncRunComplete on the ConfigHub");
                        _configProvider.InvokeFsdbSyncRunComplete();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Unable to notify UI of FSDB Sync Run completion on the ConfigHub.");
                    }

                    // Sleep for the time between scheduled sync runs
                    Task.Delay(_syncRunInterval, token).ContinueWith(t => { }).Wait();
                }

            }
            catch (FsdbSyncFatalException fsfe)     // This Exception is just to allow for centralized handling of fatal errors from other processes (e.g., in the SyncManager when it receives a a fatal Exception from the UpdateStatus method of the API host)
            {
                //Notify the UI, if any, of the Exception
                try
                {
                    _logger.Trace("Invoking FsdbSyncException on the ConfigHub");
                    _configProvider.InvokeFsdbSyncException(fsfe);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unable to notify UI of an FSDB Sync fatal exception on the ConfigHub.");
                }
                _logger.Error(fsfe, "FSDB Synchronization has been shut down due to a fatal error.");
                webNotificationMessage = "FSDB Synchronization has been shut down due to a fatal error:  " + fsfe.Message;

                // Clear the SyncManager lists of stubs
                _pushManager.ReleasesToSync.Clear();
                _pullManager.ReleasesToSync.Clear();
            }
            catch (AggregateException ae)
            {
                var numExceptions = ae.InnerExceptions.Count;
                foreach (var inner in ae.InnerExceptions)
                {
                    _logger.Error(inner, "Error encountered in the FSDB Sync process.");
                }

                // One inner exception shows its own message, while for example three give "3
                // errors encountered during the FSDB Sync process."
                if (numExceptions == 1)
                {
                    webNotificationMessage = "An error was encountered:  " + ae.InnerExceptions[0].Message;
                }
                else
                {
                    webNotificationMessage = $"{numExceptions} errors encountered during the FSDB Sync process.";
                }
            }
            catch (Exception ex)
            {
                webNotificationMessage = "An error was encountered:  " + ex.Message;
                _logger.Error(ex, "An unhandled exception was encountered in the continuous FSDB Sync process.");
            }
            finally
            {
                // A cancelled loop leaves the message empty, so the UI is told it is not syncing
                // only after a handled error.
                if (string.IsNullOrEmpty(webNotificationMessage) == false)
                {
                    try
                    {
                        _logger.Trace("Invoking SetFsdbNotSyncing on the ConfigHub");
                        _configProvider.InvokeSetFsdbNotSyncing(webNotificationMessage);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Unable to notify UI that FSDB Sync is Not Syncing on the ConfigHub.");
                    }
                }
                // The source is replaced before IsSyncing is cleared, so the next
                // StartContinuousSync or Cancel finds a fresh, uncancelled source.
                _cancellationTokenSource = new CancellationTokenSource();
                IsSyncing = false;
                _logger.Info("FSDB Sync process shutdown.");
            }
        }
        /// <summary>
        /// Builds the client's state from the current ship ID, the machine name and every deployed
        /// release of that ship, oldest first. It posts that state to the server and returns the
        /// server's answer after updating the stored conflict flag. If the call throws, it logs the
        /// error and returns the client's own state instead.
        /// </summary>
        private FsdbSyncState getSyncState()
        {
            FsdbSyncState clientState = new FsdbSyncState();

            clientState.ShipID = _appSettingsRepo.GetCurrentShipID();
            clientState.ClientMachineName = Environment.MachineName;

            List<ReleaseStub> deployedReleaseStubs = new List<ReleaseStub>();
            using (var con = new callarelEntities())
            {
                var deployedReleases = (from r in con.configuration_xml_release
                                        where r.ship_id == clientState.ShipID
                                        orderby r.release_timestamp ascending
                                        select r);

                foreach (var release in deployedReleases)
                {
                    deployedReleaseStubs.Add(new ReleaseStub()
                    {
                        XmlReleaseID = release.xml_release_id,
                        ReleaseTimestamp = DateTime.SpecifyKind(release.release_timestamp, DateTimeKind.Utc)
                    });
                }
            }
            clientState.DeployedReleases = deployedReleaseStubs;

            FsdbSyncState fullState = null;
            try
            {
                var task = callGetStatusAsync(clientState);
                // Wait rethrows a fault from st.Result wrapped in an AggregateException, which the
                // catch below turns into the fallback return.
                task.ContinueWith(st =>
                {
                    fullState = st.Result;
                }).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error encountered calling GetStatus on the shore web server.");
                if (fullState == null)
                {
                    return clientState;
                }
            }

            var stateXml = fullState.GetXml();
            var shipID = int.Parse(stateXml.Attribute("ship_id").Value);
            // Only the exact text "true" counts as a conflict; any other value clears an existing
            // flag for the ship.
            var hasConflict = stateXml.Element("has_release_conflict").Value == "true";
            if (hasConflict == true)
            {
                _configRepo.SetFsdbSyncConflict(stateXml);
                _logger.Error($"There is a conflict between the deployed system and FSDB releases for ship {shipID}.");
            }
            else
            {
                //Clear any flag that existed before
                if (_configRepo.HasFsdbSyncConflict(shipID))
                {
                    _configRepo.ClearFsdbSyncConflict(shipID);
                }
            }

            // Check the response for any fatal errors with the sync process
            SyncManager.handleFatalSyncError(fullState, FsdbSyncType.Push);

            if (string.IsNullOrEmpty(fullState.ServerErrorMessage) == false)
            {
                _logger.Error($"An error was encountered in GetStatus on the FSDB Server:  " + fullState.ServerErrorMessage);
            }

            return fullState;
        }
        /// <summary>
        /// Reconciles each manager's pending list with the server's, comparing stubs with
        /// ReleaseStubEqualityComparer. Each list is copied with ToList before RemoveRelease or
        /// AddReleases changes the collection it was read from. For example, a push list of {A, B}
        /// and a server list of {B, C} remove A and add C.
        /// </summary>
        private void syncClientCollectionsWithFsdb(FsdbSyncState stateFromServer)
        {
            //******Sync the releases to push
            var stubComparer = new ReleaseStubEqualityComparer();

            // Remove any release now determined to be unnecessary to push up
            var releasesToRemove = _pushManager.ReleasesToSync.Where(r => stateFromServer.ReleasesToPush.Contains(r, stubComparer) == false).ToList();
            foreach (var stub in releasesToRemove)
            {
                _pushManager.RemoveRelease(stub);
            }

            // Add any new releases to push up
            var releasesToAdd = stateFromServer.ReleasesToPush.Where(r => _pushManager.ReleasesToSync.Contains(r, stubComparer) == false).ToList();
            _pushManager.AddReleases(releasesToAdd);

            //******Sync the releases to pull
            releasesToAdd = stateFromServer.ReleasesToPull.Where(r => _pullManager.ReleasesToSync.Contains(r, stubComparer) == false).ToList();
            // The stubs to add were chosen before these removals; the removed stubs are absent
            // from the server list, so that choice still holds.
            releasesToRemove = _pullManager.ReleasesToSync.Where(r => stateFromServer.ReleasesToPull.Contains(r, stubComparer) == false).ToList();
            foreach (var stub in releasesToRemove)
            {
                _pullManager.RemoveRelease(stub);
            }
            _pullManager.AddReleases(releasesToAdd);
        }

        /// <summary>
        /// On success, the returned state is a new object deserialized from the response body. On
        /// an HTTP error status, the same client state comes back with Success set to false and the
        /// status line placed before any earlier ServerErrorMessage. Transport failures are logged
        /// and rethrown.
        /// </summary>
        private async Task<FsdbSyncState> callGetStatusAsync(FsdbSyncState state)
        {
            try
            {
                _logger.Info($"Calling {FsdbSyncHttpClient.BaseAddress}svc/GetStatus");

                await FsdbSyncHttpClient.PostAsJsonAsync($"svc/GetStatus/{_fsdbServerKey}", state)
                    .ContinueWith(t =>
                    {
                        string message = $"{FsdbSyncHttpClient.BaseAddress}svc/GetStatus call complete.";

                        HttpResponseMessage response = t.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            _logger.Info($"{message}  HTTP Response successful:  StatusCode {(int)response.StatusCode} ({response.ReasonPhrase}).");
                            // The body is read synchronously inside the continuation, so state is
                            // assigned before the awaited continuation completes and the method
                            // returns it.
                            var jsonString = response.Content.ReadAsStringAsync().Result;

                            // The custom converter is added only when the body contains at least
                            // one legacy date, so bodies without one use the default DateTime
                            // handling.
                            if (jsonHasLegacyMicrosoftDateTimeFormat(jsonString))
                            {
                                var options = new JsonSerializerOptions
                                {
                                    Converters = { new LegacyJsonMicrosoftDateTimeConverter() }
                                };
                                state = System.Text.Json.JsonSerializer.Deserialize<FsdbSyncState>(jsonString, options);
                            }
                            else
                            {
                                state = System.Text.Json.JsonSerializer.Deserialize<FsdbSyncState>(jsonString);
                            }
                            _logger.Trace("FsdbSyncState parsed from the response.");
                        }
                        else
                        {
                            message = $"HTTP Response error encountered:  StatusCode {(int)response.StatusCode} ({response.ReasonPhrase}).";

                            state.Success = false;
                            state.ServerErrorMessage = string.IsNullOrEmpty(state.ServerErrorMessage) ? message : message + Environment.NewLine + state.ServerErrorMessage;
                            _logger.Error(message);
                        }
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error was encountered calling the shore web service in callGetStatusAsync.");
                throw ex;
            }

            return state;
        }
        /// <summary>
        /// Sends both pending counts whichever manager raised the event. A hub failure is only
        /// logged, so it does not propagate back to the manager that raised the event.
        /// </summary>
        private void handleSyncCountUpdatedEvent(object sender, EventArgs e)
        {
            try
            {
                _logger.Trace("Invoking OnFsdbReleasesToSync on the ConfigHub");
                _configProvider.InvokeOnFsdbReleasesToSync(_pushManager.ReleasesToSync.Count, _pullManager.ReleasesToSync.Count);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to notify UI of FSDB Releases to Sync on the ConfigHub.");
            }
        }
        private void handleNewWorkingConfigSetEvent(object sender, EventArgs e)
        {
            try
            {
                _logger.Trace("Invoking OnNewWorkingConfigSet on the ConfigHub");
                _configProvider.InvokeOnNewWorkingConfigSet();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to notify UI of a new Working Configuration Set on the ConfigHub.");
            }
        }
        /// <summary>
        /// Restarts rather than queues, so a request during a pass abandons that pass at its next
        /// cancellation check.
        /// </summary>
        protected void runFsdbSyncRequested(object sender, EventArgs e)
        {
            var msg = IsSyncing ? ".  Will cancel and restart the sync process." : ".";
            _logger.Info("FSDB Sync Client has been notified of a request to start FSDB Sync" + msg);

            StopContinuousSync();
            StartContinuousSync();
        }

        /// <summary>
        /// Looks for an escaped, slash-delimited Date( token with an optional minus, digits,
        /// optional signed offset digits and a closing parenthesis, as in the example on the
        /// converter below, anywhere in the raw text.
        /// </summary>
        private bool jsonHasLegacyMicrosoftDateTimeFormat(string jsonString)
        {
            var regex = new Regex(@"\\/Date\((\-?\d*?)([\+\-]\d*)?\)\\/", RegexOptions.CultureInvariant);
            var match = regex.Match(jsonString);
            return match.Success;
        }

        private bool _disposed = false;

        /// <summary>
        /// Stops the loop first so it no longer uses the config provider disposed below. The
        /// handler is unsubscribed before the monitor is stopped, so no restart request arrives
        /// while disposal runs. Each failure is logged, and the field is nulled even when disposal
        /// throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                if (disposing)
                {
                    StopContinuousSync();
                    _cancellationTokenSource?.Dispose();
                    if (_fsdbSyncMonitor != null)
                    {
                        try
                        {
                            _fsdbSyncMonitor.RunFsdbSyncRequested -= runFsdbSyncRequested;
                            _fsdbSyncMonitor.Stop();
                            _fsdbSyncMonitor.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogManager.GetCurrentClassLogger().Error(ex, "Error disposing of FSDB Sync monitor!");
                        }
                        finally
                        {
                            _fsdbSyncMonitor = null;
                        }
                    }
                    if (_configProvider != null)
                    {
                        try
                        {
                            _configProvider.Dispose();
                        }
                        catch(Exception ex)
                        {
                            _logger.Error(ex, "Error disposing of FsdbSyncProvider.");
                        }
                        finally
                        {
                            _configProvider = null;
                        }
                    }
                }
            }
            _disposed = true;
        }
        public void Dispose()
        {
            Dispose(true); 
            GC.SuppressFinalize(this);
        }
    }

    //The legacy Microsoft date time format, e.g., \/Date(1567050470680+0000)\/
    internal sealed class LegacyJsonMicrosoftDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// DateTime of the Unix epoch in UTC, to which the parsed millisecond count is added.
        /// </summary>
        private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Parses the raw token bytes instead of the decoded string, so a value written with
        /// escaped slashes keeps its backslashes. For example, \/Date(1000)\/ gives the epoch plus
        /// 1000 ms as a UTC DateTime. Any offset sign instead returns that instant converted to
        /// local time.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (typeToConvert != typeof(DateTime))
                throw new ArgumentException($"Unexpected type '{typeToConvert}'.");

            // A value split across buffer segments is copied into one array so that tryParse can
            // index it as a single span.
            var sourceSpan = reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan;

            if (!tryParse(sourceSpan, out var result))
                throw new JsonException($"The JSON value {reader.GetString()} could not be converted to DateTime.");

            var dateTime = s_epoch.AddMilliseconds(result.UnixEpochMilliseconds);
            return result.OffsetMultiplier == 0 ? dateTime : dateTime.ToLocalTime();
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Only deserialization is supported, so serializing a DateTime with options that
            // include this converter throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Hand-parses /Date(ms)/ or /Date(ms±hhmm)/ with optional backslashes before both slashes.
        /// The backslashes must appear at both ends or at neither. It fills the result and returns
        /// false on any other shape, without throwing.
        /// </summary>
        private bool tryParse(ReadOnlySpan<byte> source, out DateTimeOffsetParseResult parseResult)
        {
            parseResult = default(DateTimeOffsetParseResult);
            var originalLength = source.Length;
            if (originalLength < 9) // length of "/Date()/"
                return false;

            var hasBackSlashPrefix = (source[originalLength - 2] == '\\');

            var i = 0;
            if (source[0] == '\\')
            {
                if (!hasBackSlashPrefix)
                    return false;
                i++;
            }
            else
            {
                if (hasBackSlashPrefix)
                    return false;
            }

            if (source[i] != '/' || source[originalLength - 1] != '/')
                return false;

            // After this check i points at the opening slash, so the digits begin at i + 6.
            if (source[i + 1] != 'D' || source[i + 2] != 'a' || source[i + 3] != 't' || source[i + 4] != 'e' || source[i + 5] != '(')
                return false;

            i += 6;
            var unixEpochMillisecondsStart = i;
            int unixEpochMillisecondsEnd;
            byte nextByte;

            while (true)
            {
                nextByte = source[i];

                if (nextByte >= '0' && nextByte <= '9')
                {
                    i++;
                    continue;
                }

                if (nextByte == ')' || nextByte == '+' || (nextByte == '-'))
                {
                    // A minus is the number's own sign only as the very first character after
                    // "Date(", as in /Date(-1000)/; a minus after digits starts a negative offset.
                    if (nextByte == '-' && unixEpochMillisecondsStart == i)
                    {
                        // unixEpochMilliseconds might be negative, hence the '-'
                        i++;
                        continue;
                    }

                    // End is the index of the terminator, either ')' or the offset sign, and i
                    // moves to the first offset digit.
                    unixEpochMillisecondsEnd = i++;
                    break;
                }

                return false;
            }


            // Both the parse and a full consume of the slice are required, so a token such as a
            // lone "-" with no digits is rejected.
            if (!Utf8Parser.TryParse(source.Slice(unixEpochMillisecondsStart, unixEpochMillisecondsEnd - unixEpochMillisecondsStart), out long unixEpochMilliseconds, out var bytesConsumedBackingField) ||
                bytesConsumedBackingField != unixEpochMillisecondsEnd - unixEpochMillisecondsStart)
            {
                return false;
            }

            parseResult.UnixEpochMilliseconds = unixEpochMilliseconds;

            if (nextByte == ')')
                return true;

            // Any sign sets a nonzero multiplier, which Read uses to pick local time.
            parseResult.OffsetMultiplier = (nextByte == '+') ? (sbyte)1 : (sbyte)-1;

            // For /Date(1000+0100)/ of length 17, i is 11 after the sign, and 17 - 11 = 6 covers
            // the four offset digits, ')' and '/'.
            if (originalLength - i < 6)
                return false;

            if (!Utf8Parser.TryParse(source.Slice(i, 2), out byte hours, out bytesConsumedBackingField) || bytesConsumedBackingField != 2)
                return false;

            parseResult.OffsetHours = hours;

            if (!Utf8Parser.TryParse(source.Slice(i + 2, 2), out byte minutes, out bytesConsumedBackingField) || bytesConsumedBackingField != 2)
                return false;

            parseResult.OffsetMinutes = minutes;

            // The offset must be exactly four digits, so a fifth digit where ')' is expected
            // fails.
            return source[i + 4] == ')';
        }

        /// <summary>
        /// Holds the parsed epoch milliseconds, the offset sign as +1, -1 or 0 for none, and the
        /// offset hours and minutes.
        /// </summary>
        private struct DateTimeOffsetParseResult
        {
            public long UnixEpochMilliseconds;
            public sbyte OffsetMultiplier;
            public byte OffsetHours;
            public byte OffsetMinutes;
        }
    }
}
