using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CALLAREL.DataDisseminator;
using CALLAREL.DataDisseminator.CustomMessages.Outputs;
using CALLAREL.DataDisseminator.CustomMessages.Packagers;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.Tests.Cfe;
using CALLAREL.Tests.Infra;
using CALLAREL.Tests.Web;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Owin;
using Unity;
using Xunit;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;

namespace CALLAREL.Tests.Dissemination
{
    public class CustomMessageTests : IDisposable
    {
        private static readonly PropertyInfo _hub = typeof(Disseminator).GetProperty(nameof(Disseminator.DisseminationHub));
        private readonly object _hubBefore = _hub.GetValue(null);

        /// <summary>
        /// Puts back the dissemination hub the test replaced.
        /// </summary>
        public void Dispose()
        {
            _hub.SetValue(null, _hubBefore);
            // The editor's hub notices built SignalR's hub manager: a fresh one for later hosts.
            Microsoft.AspNet.SignalR.GlobalHost.DependencyResolver = new Microsoft.AspNet.SignalR.DefaultDependencyResolver();
        }

        /// <summary>
        /// A custom message made and saved from the Displays editor (CreateTemplateImmediate,
        /// UpdateEditedTemplate with the modelAsJSON the editor sends) is stored with the UDP
        /// output chosen there.
        /// </summary>
        [Fact]
        public void MessageSavedFromTheEditorKeepsItsOutput()
        {
            var controller = TemplateEditorTests.Displays(out var templates);
            var created = (CustomMessageViewModel)controller.CreateTemplateImmediate(22, "Test message " + Guid.NewGuid(), "", "", "None").Data;
            created.setModelJSON(Uri.EscapeDataString(new JObject { ["messageComponents"] = new JArray(),
                ["output"] = "<Output><IPMessageOutput port=\"5000\" update-rate=\"1\" ip=\"127.0.0.1\" enable_ip=\"true\" protocol=\"UDP\" /></Output>" }.ToString()));

            var result = controller.UpdateEditedTemplate(created).Data;
            Assert.Equal("Update successful", result.GetType().GetProperty("msg").GetValue(result));
            var stored = ((CustomMessageTemplate)templates.GetTemplateModel(created.TemplateId, true)).ViewModel.OutputInfo;
            var udp = Assert.IsType<IPCustomMessageOutput>(stored);
            Assert.Equal(IPCustomMessageOutput.IPProtocol.UDP, udp.Protocol);
            Assert.Equal("127.0.0.1", udp.IPDirect);
            Assert.Equal(5000, udp.Port);
        }

        /// <summary>
        /// The Custom messages page's calls on the DataDisseminationHub, answered by the
        /// DataDisseminator as its service builds it: a message saved from the editor, loaded and
        /// not started (not auto-started), is reported with no output yet; EnableCustomMessage
        /// starts it, its outputs come as CustomMessageData, and stopping it ends them.
        /// </summary>
        [Fact]
        public void PageStartsAndStopsALoadedMessage()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                // Templates are read under a published configuration.
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                WorkingConfigurationTests.Publish(repo, "custom messages");
            }
            int port;
            using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var controller = TemplateEditorTests.Displays(out _);
            var created = (CustomMessageViewModel)controller.CreateTemplateImmediate(22, "Page message " + Guid.NewGuid(), "", "", "Read").Data;
            created.setModelJSON(Uri.EscapeDataString(new JObject { ["messageComponents"] = new JArray(new JObject { ["TypeName"] = "StringCustomMessageComponent", ["MCValue"] = "CM1", ["DisplayOrder"] = 1 }),
                ["output"] = $"<Output><IPMessageOutput port=\"{port}\" update-rate=\"1\" ip=\"127.0.0.1\" enable_ip=\"true\" protocol=\"UDP\" /></Output>" }.ToString()));
            controller.UpdateEditedTemplate(created);

            // The editor's hub notices built SignalR's hub manager before the host below: a fresh one finds its hubs.
            Microsoft.AspNet.SignalR.GlobalHost.DependencyResolver = new Microsoft.AspNet.SignalR.DefaultDependencyResolver();
            string url = ConfigurationManager.AppSettings["Disseminator.HubBaseUrl"];
            using (new OwinListener(url, app => app.MapSignalR()))
            using (var container = new UnityContainer())
            using (var page = new HubConnection(url))
            {
                CALLAREL.DataDisseminator.Service.UnityConfig.RegisterTypes(container);
                var disseminator = container.Resolve<Disseminator>();
                var hub = page.CreateHubProxy("DataDisseminationHub");
                var outputs = new BlockingCollection<string>();
                hub.On<Guid, DateTime?, string, bool>("CustomMessageInitData", (id, time, msg, dirty) => { if (id == created.TemplateId) outputs.Add("loaded" + msg); });
                hub.On<Guid, DateTime, string, bool>("CustomMessageData", (id, time, msg, dirty) => { if (id == created.TemplateId) outputs.Add(msg); });
                page.Start().Wait();

                hub.Invoke("RequestCurrentCustomMessageStates").Wait();
                Assert.True(outputs.TryTake(out var state, 10000));
                Assert.Equal("loaded", state);
                hub.Invoke("EnableCustomMessage", created.TemplateId, true).Wait();
                Assert.True(outputs.TryTake(out var sent, 10000));
                Assert.Equal("CM1\r\n", sent);
                hub.Invoke("EnableCustomMessage", created.TemplateId, false).Wait();
                Thread.Sleep(1500);
                while (outputs.TryTake(out _)) { }
                Assert.False(outputs.TryTake(out _, 3000));
                disseminator.Dispose();
            }
        }

        [Fact]
        public void MessagePackagedEachWayAndSentOverUdpAndToAFile()
        {
            // The outputs report each message to the dissemination hub; here its client is not
            // connected, as while the web app is down.
            _hub.SetValue(null, new DataDisseminationProvider("test", "http://127.0.0.1:9/"));
            var components = new List<BaseCustomMessageComponent>
            {
                new StringCustomMessageComponent { Text = "B", DisplayOrder = 2 },
                new StringCustomMessageComponent { Text = "A", DisplayOrder = 1 }
            };

            Assert.Equal("AB", new ExactPackager().PackageMessage(components));
            Assert.Equal("A,B\r\n", new DelimitedPackager(',').PackageMessage(components));
            Assert.Equal(new[] { "A", "B" }, JArray.Parse(new JsonPackager().PackageMessage(components)).Select(c => (string)c["Value"]));
            string xml = new XmlPackager().PackageMessage(components);
            Assert.Contains("<StringCustomMessageComponent", xml);
            Assert.Contains("<![CDATA[B]]>", xml);

            // UDP multicast to a group this test joined on the loopback host.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                receiver.JoinMulticastGroup(IPAddress.Parse("239.255.77.1"));
                receiver.Client.ReceiveTimeout = 5000;
                var udp = new UDPOutput(Guid.NewGuid(), new IPCustomMessageOutput { Protocol = IPCustomMessageOutput.IPProtocol.UDPMulticast, IPMulticast = "239.255.77.1", Port = port });
                udp.Open();
                Assert.True(udp.IsOpen);
                udp.Send("AB");
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("AB", Encoding.ASCII.GetString(receiver.Receive(ref from)));
                udp.Dispose();
            }

            // The file output keeps a well-formed XML or JSON file, a new one on each open.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var file = new FileOutput(Guid.NewGuid(), PackagingFormats.XML, new FileCustomMessageOutput { FilePath = Path.Combine(folder, "messages") });
                file.Open();
                file.Send(xml);
                file.Send(xml);
                file.Dispose();
                var written = System.Xml.Linq.XDocument.Load(Directory.GetFiles(folder).Single());
                Assert.Equal(2, written.Root.Elements("CALLARELCustomMessage").Count());

                // A JSON file holds one array of the messages.
                var jsonFile = new FileOutput(Guid.NewGuid(), PackagingFormats.JSON, new FileCustomMessageOutput { FilePath = Path.Combine(folder, "json", "messages") });
                jsonFile.Open();
                jsonFile.Send("{\"a\":1}");
                jsonFile.Send("{\"a\":2}");
                jsonFile.Dispose();
                var array = JArray.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "json")).Single()));
                Assert.Equal(new[] { 1, 2 }, array.Select(t => (int)t["a"]));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
