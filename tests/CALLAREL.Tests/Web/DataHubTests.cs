using System;
using System.Threading.Tasks;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Spatial;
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
