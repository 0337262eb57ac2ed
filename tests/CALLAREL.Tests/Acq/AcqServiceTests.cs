using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using CALLAREL.ACQ.WCF;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManagerModel;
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
    }
}
