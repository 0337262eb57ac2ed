/*
 * Tests GIS trigger behaviour in three ways. One test feeds two positions to a GISTriggerMonitor
 * and waits on a local HttpListener for the REST action that fires when a track crosses into a
 * point's radius. Another sends SOG values across a 45-minute gap and checks that the monitor
 * keeps them. The third builds the GISTriggerManager from Unity registrations and waits until
 * HubStandIn sees its three hub connections. Factory hands plain HttpClient instances to
 * ServiceNoAuth, which sends the action's request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.GISTrigger;
using CALLAREL.GISTriggerModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.ResilientServiceClient;
using CALLAREL.Spatial;
using CALLAREL.TriggerActionModel;
using Unity;
using Unity.Injection;
using Xunit;

namespace CALLAREL.Tests.Events
{
    public class GisTriggerTests
    {
        private class Factory : IHttpClientFactory
        {
            /// <summary>
            /// Ignores name and returns a new HttpClient on every call.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient();
        }

        [Fact]
        public void CrossingIntoAPointsRadiusCallsItsRestAction()
        {
            var listener = new HttpListener();
            // Random.Next excludes its upper bound, so the port falls in 30000–39999. If the port
            // is already taken, Start throws.
            var port = new Random().Next(30000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The wait for a request starts before any position is fed, so the first incoming call
            // completes this task.
            var called = listener.GetContextAsync();

            var trigger = new GISTriggerDefinition
            {
                ID = Guid.NewGuid(), TriggerName = "Station 4", IsActive = true, RadiusNauticalMiles = 10,
                TriggerType = new RefModel { ID = 3 },
                ReferencePoint = new GeographicPointModel { Point = new GeographicPoint(10, -50) },
                Actions = new List<TriggerActionWithDirection> { new TriggerActionWithDirection {
                    TriggerAction = new RestApiAction { URL = $"http://127.0.0.1:{port}/station" }, TriggerDirection = new RefModel { ID = 3 } } }
            };
            var monitor = new GISTriggerMonitor(trigger, null, null, null, null, new ServiceNoAuth(new Factory()));
            var source = SourceIdFactory.Unknown(Guid.NewGuid(), "");
            var start = DateTime.UtcNow;

            // 12 nm north of the point, then 8 nm: the boundary is crossed by more than its margin.
            monitor.SetCurrentPosition(new GeographicPointObservation(source, start, new GeographicPoint(10.2, -50)));
            // 0.2 degrees of latitude is 12 nm (60 nm per degree), which is outside the 10 nm
            // radius, so no request may arrive within 300 ms.
            Assert.False(called.Wait(300));
            // 8/60 degrees is 8 nm, inside the radius. Eleven minutes after the first fix, the
            // track has moved 4 nm inward across the boundary.
            monitor.SetCurrentPosition(new GeographicPointObservation(source, start.AddMinutes(11), new GeographicPoint(10 + 8.0 / 60, -50)));

            // The action call may arrive on another thread, so the test allows up to 10 s.
            Assert.True(called.Wait(10000));
            Assert.Equal("/station", called.Result.Request.Url.AbsolutePath);
            // Closing the response ends the monitor's pending request before the listener shuts
            // down.
            called.Result.Response.Close();
            listener.Close();
        }

        [Fact]
        public void SogGapInsideTheCheckedWindowsKeepsTheMonitorRunning()
        {
            var trigger = new GISTriggerDefinition
            {
                ID = Guid.NewGuid(), TriggerName = "Gap", IsActive = true, RadiusNauticalMiles = 10,
                TriggerType = new RefModel { ID = 3 },
                ReferencePoint = new GeographicPointModel { Point = new GeographicPoint(10, -50) }
            };
            var monitor = new GISTriggerMonitor(trigger, null, null, null, null, new ServiceNoAuth(new Factory()));
            var source = SourceIdFactory.Unknown(Guid.NewGuid(), "");
            var start = DateTime.UtcNow;
            monitor.SetCurrentPosition(new GeographicPointObservation(source, start, new GeographicPoint(10, -50)));
            monitor.SetCurrentSog(new DoubleObservation(source, start, 5.0));

            // 45 minutes without SOG: the docked and underway windows hold no values.
            monitor.SetCurrentSog(new DoubleObservation(source, start.AddMinutes(45), 5.0));
            // Both SOG values are still held after the 45-minute gap.
            Assert.Equal(2, monitor.RecentSogs.Count);
        }

        /// <summary>
        /// The engine as its owner (the data disseminator) starts it: a container with the
        /// owner's repositories (here 005's), 061's registrations and a web client; the manager
        /// connects to the DataHub, DataDisseminationHub and EventHub at GISTrigger.HubBaseUrl.
        /// </summary>
        [Fact]
        public void GisTriggerManagerStartsFromItsRegistrations()
        {
            // The manager connects to the same configured base URL that HubStandIn listens on, so
            // its hub connections arrive here.
            using (var hub = new HubStandIn(ConfigurationManager.AppSettings["GISTrigger.HubBaseUrl"]))
            using (var container = new UnityContainer())
            {
                CALLAREL.EventLogger.Service.UnityConfig.RegisterTypes(container);
                container.RegisterType<IHubConnection, ConfigHubConnection>("HubConnection_Config",
                    new InjectionConstructor(ConfigurationManager.AppSettings["GISTrigger.HubBaseUrl"], "GISTrigger"));
                container.RegisterInstance<IServiceNoAuth>(new ServiceNoAuth(new Factory()));
                // The GIS trigger registrations come after the connection and web client they rely
                // on.
                GISTriggerRegistrations.RegisterTypes(container);

                var manager = container.Resolve<GISTriggerManager>();
                Assert.True(manager.StartMonitoring());
                // A second Resolve returns the same instance, so the manager is registered as a
                // single instance.
                Assert.Same(manager, container.Resolve<GISTriggerManager>());
                // The connections come up in the background, so WaitFor polls for each hub name in
                // turn.
                foreach (var name in new[] { "DataHub", "DataDisseminationHub", "EventHub" })
                    EventLoggerService.WaitFor(() => hub.HasConnectionTo(name));
                // The manager is disposed before the usings close the container and stop
                // HubStandIn.
                manager.Dispose();
            }
        }
    }
}
