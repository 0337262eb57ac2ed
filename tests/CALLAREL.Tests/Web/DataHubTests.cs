using System;
using System.Threading.Tasks;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Spatial;
using CALLAREL.Tests.Cfe;
using CALLAREL.Tests.Events;
using Unity;
using Xunit;

namespace CALLAREL.Tests.Web
{
    /// <summary>Runs only against a started web app: CALLAREL_WEB_URL names it (README, web app check).</summary>
    public sealed class RunningWebAppFactAttribute : FactAttribute
    {
        public RunningWebAppFactAttribute()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALLAREL_WEB_URL")))
                Skip = "Set CALLAREL_WEB_URL to the started web app (078_CALLARELWeb/run).";
        }
    }

    public class DataHubTests
    {
        /// <summary>
        /// A publisher used as the GIS engine uses it, whose hub connection the host drops for good
        /// (as a restarting web app does), connects again and goes on publishing.
        /// </summary>
        [Fact]
        public async Task APublisherWhoseConnectionClosedConnectsAgain()
        {
            const string url = "http://127.0.0.1:8747/";
            using (var hub = new HubStandIn(url) { DisconnectTimeout = 3 })
            using (var provider = new DataProvider(null, null, "DataHubTests.Provider", url))
            {
                var closed = new TaskCompletionSource<bool>();
                provider.ConnectionClosed += () => closed.TrySetResult(true);
                await provider.Connect();
                hub.DropConnections();
                Assert.Same(closed.Task, await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(10))));

                for (int i = 0; i < 600 && !provider.IsConnected(); i++) await Task.Delay(100);
                provider.InvokeObservation(new GeographicPointObservation(SourceIdFactory.Unknown(Guid.NewGuid(), "position"), DateTime.UtcNow, new GeographicPoint(49.27, -123.18)));
                EventLoggerService.WaitFor(() => hub.WasCalled("GeoPointObservationMade"));
            }
        }


        /// <summary>
        /// A publisher as ACQ's container builds it goes on sending after a reading it cannot parse
        /// (its message is in no release, as one arriving late after a publish).
        /// </summary>
        [Fact]
        public async Task APublisherGoesOnAfterAReadingItCannotParse()
        {
            const string url = "http://127.0.0.1:8748/";
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                WorkingConfigurationTests.Publish(repo, "data hub readings");
            }
            using (var hub = new HubStandIn(url))
            using (var container = new UnityContainer())
            {
                CALLAREL.ACQ.Service.UnityConfig.RegisterTypes(container);
                using (var provider = new DataProvider(container.Resolve<IDataManager>(), container.Resolve<IReferenceDataSources>(), "DataHubTests.Provider", url))
                {
                    await provider.Connect();
                    provider.InvokeObservationQueued(new MessageObservation(SourceIdFactory.Message(Guid.NewGuid()), DateTime.UtcNow, "512.5"));
                    provider.InvokeObservationQueued(new GeographicPointObservation(SourceIdFactory.Unknown(Guid.NewGuid(), "position"), DateTime.UtcNow, new GeographicPoint(49.27, -123.18)));
                    EventLoggerService.WaitFor(() => hub.WasCalled("MessageObservationMade"));
                }
            }
        }

        /// <summary>
        /// A pass of QueueCalls over a consumer's invoke queue ends (here with the hub not up, so
        /// the queue holds no call).
        /// </summary>
        [Fact]
        public async Task QueueCallsReturns()
        {
            using (var consumer = new DataConsumer("DataHubTests.Consumer", "http://127.0.0.1:9/"))
            {
                await Assert.ThrowsAnyAsync<Exception>(consumer.Connect);
                var pass = Task.Run(() => consumer.InvokeQueues[0].QueueCalls());
                Assert.Same(pass, await Task.WhenAny(pass, Task.Delay(TimeSpan.FromSeconds(5))));
            }
        }

        /// <summary>
        /// A position published by a DataProvider reaches a DataConsumer registered for its source,
        /// through the DataHub the web app serves.
        /// </summary>
        [RunningWebAppFact]
        public async Task PublishedObservationReachesRegisteredConsumer()
        {
            var url = Environment.GetEnvironmentVariable("CALLAREL_WEB_URL");
            var source = SourceIdFactory.Unknown(Guid.NewGuid(), "test position");
            var received = new TaskCompletionSource<Observation>();

            using (var consumer = new DataConsumer("DataHubTests.Consumer", url))
            using (var provider = new DataProvider(null, null, "DataHubTests.Provider", url))
            {
                consumer.ObservationMade += (sender, e) => received.TrySetResult(e.Observation);
                await consumer.Connect();
                var registered = new TaskCompletionSource<bool>();
                consumer.Register(new[] { source }, ok => registered.TrySetResult(ok));
                Assert.True(await registered.Task);

                await provider.Connect();
                var sent = DateTime.UtcNow;
                provider.InvokeObservation(new GeographicPointObservation(source, sent, new GeographicPoint(21.3, -157.9)));

                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(30))));
                var observation = Assert.IsType<GeographicPointObservation>(received.Task.Result);
                Assert.Equal(source.Id, observation.Source.Id);
                Assert.Equal(21.3, observation.Value.Latitude, 6);
                Assert.Equal(-157.9, observation.Value.Longitude, 6);
            }
        }
    }
}
