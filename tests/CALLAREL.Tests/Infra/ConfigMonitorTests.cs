using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.SystemConfigModel;
using Owin;
using Xunit;

namespace CALLAREL.Tests.Infra
{
    /// <summary>
    /// A service's configuration monitor connected to the real SignalR server, through which the
    /// web's ConfigHub announces a publish.
    /// </summary>
    public class ConfigMonitorTests
    {
        [Fact]
        public void TheMonitorLoadsTheReleaseConfigHubAnnounces()
        {
            // Two releases of an empty configuration: the monitor starts on the newer and is told of the older.
            var releases = new Guid[2];
            using (var repo = Cfe.WorkingConfigurationTests.NewRepository())
                for (int i = 0; i < 2; i++)
                {
                    repo.ClearWorkingConfiguration();
                    repo.SaveWorkingConfiguration();
                    repo.PublishWorkingConfiguration("configuration monitor test", new GenericPrincipal(new GenericIdentity("tester"), null));
                    releases[i] = repo.GetCurrentConfigurationReleaseForShip(1).XmlReleaseID;
                }

            var settings = new AppSettingsRepository();
            using (new OwinListener("http://127.0.0.1:8746/", app => app.MapSignalR()))
            using (var monitor = new ConfigMonitor(new ConfigHubConnection("http://127.0.0.1:8746/", "InfraTest"), new CallarelFileRepository(settings)))
            {
                var announced = new ManualResetEventSlim();
                monitor.OnConfigurationPublished += (sender, e) => announced.Set();
                monitor.Start();
                Assert.Equal(releases[1], monitor.DevCfgModel.XmlReleaseID);

                var hub = new ConfigHub(new ReferenceRepository(settings), settings, null, null, null);
                var none = new Guid[0];
                // The monitor's hub connection comes up in the background: the announcement repeats until heard.
                for (int i = 0; i < 60 && !announced.IsSet; i++)
                {
                    hub.OnPublishedConfiguration(releases[0], none, none, none, none);
                    announced.Wait(500);
                }

                Assert.True(announced.IsSet);
                Assert.Equal(releases[0], monitor.DevCfgModel.XmlReleaseID);
            }
        }
    }
}
