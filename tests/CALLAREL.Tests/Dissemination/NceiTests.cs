using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.Tests.Events;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALLAREL.Tests.Dissemination
{
    public class NceiTests
    {
        /// <summary>
        /// The NCEI page asks the DataDisseminator service to send a day and then to cancel it: the
        /// cancel reaches the service while the day's submission (which takes as long as the day's
        /// packaging and upload) is still running.
        /// </summary>
        [Fact]
        public void CancelReachesTheServiceWhileADayIsBeingSubmitted()
        {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}/";
            var cancelled = new ManualResetEventSlim();
            using (var hub = new HubStandIn(url))
            using (var provider = new DataDisseminationProvider("NceiTests", url))
            {
                provider.SubmitDayToNCEI += (s, day) => cancelled.Wait(TimeSpan.FromSeconds(30));
                provider.CancelActiveSubmission += (s, day) => cancelled.Set();
                provider.Connect().Wait();
                EventLoggerService.WaitFor(() => hub.HasConnectionTo("DataDisseminationHub"));
                var day = JToken.FromObject(new DateTime(2026, 12, 12));
                hub.Push("DataDisseminationHub", "SubmitDayToNCEI", day);
                Thread.Sleep(500);
                hub.Push("DataDisseminationHub", "CancelActiveSubmission", day);
                Assert.True(cancelled.Wait(TimeSpan.FromSeconds(10)));
            }
        }
    }
}
