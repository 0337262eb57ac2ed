using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using CALLAREL.ACQ;
using CALLAREL.ACQ.WCF;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.IO;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Tests.Cfe;
using Unity;
using Xunit;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// The acquisition service's command endpoint as the service hosts it, called through the
    /// client the web app and QAQC use.
    /// </summary>
    public class AcqServiceTests
    {
        [Fact]
        public void AcqCommandIsServedOverItsContract()
        {
            int portNo;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            portNo = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var address = new Uri($"http://127.0.0.1:{portNo}/CALLAREL/ACQ/");

            var container = CALLAREL.ACQ.Service.UnityConfig.GetConfiguredContainer();
            var host = new ServiceHost(container.Resolve<CALLAREL.ACQModel.WCF.IACQCommand>(), address);
            host.AddServiceEndpoint(typeof(CALLAREL.ACQModel.WCF.IACQCommand), new BasicHttpBinding(), "");
            // Mono's ServiceHost.Open leaves a completed TransactionScope on the thread that opens
            // it, which fails every later Entity Framework connection on that thread.
            var opener = new System.Threading.Thread(host.Open);
            opener.Start();
            opener.Join();
            try
            {
                var client = new ACQCommandClient(new BasicHttpBinding(), new EndpointAddress(address));
                Assert.Equal("Stopped", client.GetCurrentStateOfLoggingAsync().Result);
                Assert.Empty(client.GetAutoTerminatedMessages());
                Assert.True(client.OnQAQCOperationChange(1));
                client.Close();
            }
            finally
            {
                host.Close();
                container.Dispose();
            }
        }

        /// <summary>
        /// ACQ's reference data sources, as its container builds them, across two publishes after
        /// the one it started on: the category's source is logged from the newest release.
        /// </summary>
        [Fact]
        public void ReferenceSourcesFollowEachNewRelease()
        {
            NmeaMessageDefModel gll;
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out gll);
                WorkingConfigurationTests.Publish(repo, "acq started on");
            }
            using (var container = new UnityContainer())
            {
                CALLAREL.ACQ.Service.UnityConfig.RegisterTypes(container);
                var sources = container.Resolve<IReferenceDataSources>();
                for (int publish = 1; publish <= 2; publish++)
                {
                    using (var repo = WorkingConfigurationTests.NewRepository())
                    {
                        WorkingConfigurationTests.BuildConfiguration(repo, out gll);
                        WorkingConfigurationTests.Publish(repo, "release " + publish);
                    }
                    sources.UpdateAfterPublish();
                }
            }
            using (var context = new callarelEntities())
                Assert.Equal(gll.ID, context.ref_data_source_history.Where(h => h.data_field_cat_id == 6).OrderByDescending(h => h.as_of_timestamp).First().ref_message_def_id);
        }

        /// <summary>
        /// A category's new source that the current configuration does not hold is still logged,
        /// with no message definition.
        /// </summary>
        [Fact]
        public void ReferenceSourceMissingFromTheConfigurationIsStillLogged()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                WorkingConfigurationTests.Publish(repo, "missing reference source");
            }
            var field = Guid.NewGuid();
            using (var container = new UnityContainer())
            {
                CALLAREL.ACQ.Service.UnityConfig.RegisterTypes(container);
                var reason = container.Resolve<IDeviceConfigurationRepository>().Reference.RefDataSourceChangedReasons[1];
                container.Resolve<ISourceRepository>().LogCatRefDataSourceChange(6, field, reason, "missing reference source");
            }
            using (var context = new callarelEntities())
                Assert.Null(context.ref_data_source_history.Single(h => h.ref_data_field_def_id == field).ref_message_def_id);
        }

        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(0)) return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>Publishes the models as the whole configuration.</summary>
        private static void PublishOnly(string description, params ConfigModel[] models)
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                repo.ClearWorkingConfiguration();
                foreach (var model in models)
                    repo.AddWorkingConfigModel(model);
                WorkingConfigurationTests.Publish(repo, description);
            }
        }

        /// <summary>
        /// ACQ from the service's parts in services, logging to the database only (its hub outputs
        /// wait for a web app).
        /// </summary>
        private static CALLAREL.ACQ.ACQ NewAcq(UnityContainer services, out InputManager inputs)
        {
            CALLAREL.ACQ.Service.UnityConfig.RegisterTypes(services);
            var container = new UnityContainer().RegisterType<IInterfaceDataSink<ByteBuffer>, BlockingCALLARELInterfaceDataSink<ByteBuffer>>()
                .RegisterType<IOutput, MySQLOutput>("Output_MySQL").RegisterInstance(services.Resolve<ConfigMonitor>())
                .RegisterInstance(services.Resolve<CALLAREL.Parsing.IObservationParser>());
            inputs = services.Resolve<InputManager>();
            return new CALLAREL.ACQ.ACQ(container, inputs, services.Resolve<OutputManager>(), services.Resolve<ConfigMonitor>(), null, null);
        }

        /// <summary>
        /// Logging stopped and started again several times: the published UDP interface, which a
        /// stop leaves open, hands its message each datagram, one sent while logging starts again.
        /// </summary>
        [Fact]
        public void UdpInterfaceKeepsReceivingWhenLoggingIsStoppedAndStarted()
        {
            var port = AcqModels.Port(FreeUdpPort());
            var message = AcqModels.Message(port, new DelimitedMessageDefModel());
            PublishOnly("UDP logging restart", port, message, AcqModels.Field(message, 1, "Shortwave Radiation"));
            var services = new UnityContainer();
            using (var acq = NewAcq(services, out var inputs))
            using (var udp = new UdpClient())
            {
                int received = 0;
                inputs.Devices[port.ID].Messages[message.ID].MessageUpdated += (s, o) => Interlocked.Increment(ref received);
                Assert.True(acq.StartLoggingAsync().Result);
                for (int start = 1; start <= 5; start++)
                {
                    Assert.True(acq.StopLogging());
                    var started = acq.StartLoggingAsync();
                    Thread.Sleep(1000);
                    udp.Send(Encoding.ASCII.GetBytes("512.5\n"), 6, "127.0.0.1", port.PortNo);
                    Assert.True(started.Result);
                    Assert.True(SpinWait.SpinUntil(() => received >= start, 10000), $"Nothing received after restart {start}.");
                }
            }
            services.Dispose();
        }

        /// <summary>
        /// A VTG published onto a UDP interface ACQ already reads a GLL from: after that release one
        /// datagram holding both sentences reaches each message. The same release adds a disabled
        /// interface with a message of its own, which ACQ leaves out and applies the rest.
        /// </summary>
        [Fact]
        public void MessageAddedToARunningInterfaceIsReceivedAfterTheRelease()
        {
            var port = AcqModels.Port(FreeUdpPort());
            // Plain UDP: a broadcast interface's address reads back from its release as
            // 255.255.255.255, which would make the second publish reset the interface.
            port.NetworkProtocol = AcqModels.Reference.NetworkProtocols.Values.First(p => p.Name == "UDP");
            var gll = AcqModels.Message(port, new NmeaMessageDefModel(), "$GPGLL");
            PublishOnly("GLL", port, gll);
            var services = new UnityContainer();
            using (var acq = NewAcq(services, out var inputs))
            using (var udp = new UdpClient())
            {
                Assert.True(acq.StartLoggingAsync().Result);
                var vtg = AcqModels.Message(port, new NmeaMessageDefModel(), "$GPVTG");
                vtg.DisplayName = "VTG";
                var disabled = AcqModels.Port(FreeUdpPort());
                disabled.IsEnabled = false;
                var zda = AcqModels.Message(disabled, new NmeaMessageDefModel(), "$GPZDA");
                zda.DisplayName = "ZDA";
                var derivedCalculations = inputs.CalculationManager;
                using (var repo = WorkingConfigurationTests.NewRepository())
                {
                    repo.AddWorkingConfigModel(vtg);
                    repo.AddWorkingConfigModel(disabled);
                    repo.AddWorkingConfigModel(zda);
                    WorkingConfigurationTests.Publish(repo, "GLL and VTG");
                    Assert.True(acq.NewSensorConfigurationPublished(CALLAREL.WCF.Helpers.WcfClientUtils.GetArgsFromDelta(repo.CurrentDeviceConfiguration.ConfigurationDelta)));
                }
                // The derived calculations, rebuilt last, show the whole release was applied.
                Assert.NotSame(derivedCalculations, inputs.CalculationManager);
                var received = new[] { gll.ID, vtg.ID }.Select(id => inputs.Devices[port.ID].Messages[id])
                    .Select(m => { var got = new ManualResetEventSlim(); m.MessageUpdated += (s, o) => got.Set(); return got; }).ToList();
                string data = "$GPGLL,4916.45,N,12311.12,W,225444,A*31\n$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48\n";
                udp.Send(Encoding.ASCII.GetBytes(data), data.Length, "127.0.0.1", port.PortNo);
                Assert.All(received, got => Assert.True(got.Wait(10000)));
            }
            services.Dispose();
        }
    }
}
