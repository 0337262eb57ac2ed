using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.EventLogger.Service;
using CALLAREL.EventLogger.WCF;
using CALLAREL.EventModel.WCF;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateManagerModel.ViewModels.Events;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;
using Action = CALLAREL.TemplateManagerModel.ViewModels.Events.ActionItemViewModel;
using ActionType = CALLAREL.TemplateManagerModel.ViewModels.Events.ActionItemViewModel.ActionVM.AutomationActionType;

namespace CALLAREL.Tests.Events
{
    /// <summary>
    /// The event logger service as 005 builds it (its Unity container), hosted over its WCF contract on
    /// 127.0.0.1 and called through EventLoggerCommandClient, with the hubs stood in for
    /// (Events.HubBaseUrl in App.config) and the database of db/callarel.sql.
    /// </summary>
    public sealed class EventLoggerService : IDisposable
    {
        /// <summary>
        /// Created by a field initializer, so it exists before the constructor opens the host and
        /// waits for the service's DataHub connection to reach it.
        /// </summary>
        public HubStandIn Hub { get; } = new HubStandIn(ConfigurationManager.AppSettings["Events.HubBaseUrl"]);
        public EventLoggerCommandClient Client { get; }
        /// <summary>
        /// The ended event's .xml and .legacy.zip files are looked for here, under the configured
        /// default folder.
        /// </summary>
        public string EventDataFolder { get; }
        private readonly ServiceHost _host;
        private readonly IUnityContainer _container = UnityConfig.GetConfiguredContainer();

        public EventLoggerService()
        {
            EventDataFolder = Path.Combine(new AppSettingsRepository().GetApplicationSetting("DefaultCALLARELFolder"), @"Data\EventData");

            // Binding port 0 lets the OS pick a free port; the listener is stopped straight away
            // so the service host can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/CALLAREL/EventLoggerCommand");
            listener.Stop();
            // The command handler is built on the same container that Dispose later disposes.
            _host = new ServiceHost(new EventLoggerCommand_WCF(_container), address);
            _host.AddServiceEndpoint(typeof(CALLAREL.EventModel.WCF.IEventLoggerCommand), new BasicHttpBinding(), "");
            _host.Open();
            System.Transactions.Transaction.Current = null; // as 005's OnStart does after Open
            Client = new EventLoggerCommandClient(new BasicHttpBinding(), new EndpointAddress(address));
            // The service opens the data hub without waiting for it; an event started before it
            // connects fails.
            WaitFor(() => Hub.HasConnectionTo("DataHub"));
        }

        /// <summary>
        /// Stores an event template owned by admin with the given items and the default start and
        /// end auto triggers; returns its id.
        /// </summary>
        public Guid AddTemplate(params ElementItemBaseViewModel[] items)
        {
            var id = Guid.NewGuid();
            // Every template also gets the auto triggers that a new EventTemplateViewModel lists
            // in its AutoTriggers category, placed ahead of the caller's own auto triggers.
            var startEnd = new EventTemplateViewModel().Categories.First(c => c.Category == ElementCategoryViewModel.ElementCategory.AutoTriggers).Items.Cast<ElementItemBaseViewModel>();
            // Each item lands in the section for its view-model type through OfType; an item of
            // none of these types is left out of the XML.
            var xml = new XElement("EventTemplate", new XAttribute("id", id), new XAttribute("name", "Test event " + id),
                new XElement("MetaItems", items.OfType<MetaItemViewModel>().Select(i => i.GetXml())),
                new XElement("Outputs", items.OfType<OutputItemViewModel>().Select(i => i.GetXml())),
                new XElement("ManualTriggers", items.OfType<ManualTriggerItemViewModel>().Select(i => i.GetXml())),
                new XElement("Actions", items.OfType<Action>().Select(i => i.GetXml())),
                new XElement("AutoTriggers", startEnd.Concat(items.OfType<AutoTriggerItemViewModel>()).Select(i => i.GetXml())));
            using (var ctx = new callarelEntities())
            {
                // The owner is looked up by user name, so the database must hold exactly one user
                // named admin or Single throws.
                ctx.template.Add(new template { template_id = id, template_type_id = 5, ship_id = 1, template_name = "Test event " + id, template_xml = xml.ToString(),
                    owner_id = ctx.users.Single(u => u.user_name == "admin").Id, other_permission_id = 2 });
                ctx.SaveChanges();
            }
            return id;
        }

        /// <summary>
        /// Sets a new ID, the name and the display order on the given item and returns that same
        /// instance, so other items can refer to its ID before it is passed to AddTemplate.
        /// </summary>
        public static T Item<T>(string name, int order, T item) where T : ElementItemBaseViewModel
        {
            item.ID = Guid.NewGuid();
            item.Name = name;
            item.DisplayOrder = order;
            return item;
        }

        /// <summary>
        /// Polls up to 150 times with 100 ms sleeps, about 15 s, stopping as soon as the condition
        /// holds; the final Assert.True evaluates it once more, so a timeout fails the test instead
        /// of returning quietly.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Reads an item's current value from the values the service gives for initialising an
        /// event; First throws if that item id is absent.
        /// </summary>
        public string Value(Guid eventID, Guid itemID) => Client.GetValuesForInit(eventID).First(v => v.Key == itemID).Value;

        public void Dispose()
        {
            Client.Close();
            _host.Close();
            _container.Dispose();
            Hub.Dispose();
        }
    }

    /// <summary>
    /// Because the fixture is shared, tests in this class run against one service and must not
    /// depend on each other's events.
    /// </summary>
    public class EventLoggerTests : IClassFixture<EventLoggerService>
    {
        private readonly EventLoggerService _service;
        private EventLoggerCommandClient Client => _service.Client;

        public EventLoggerTests(EventLoggerService service)
        {
            _service = service;
        }

        /// <summary>
        /// Every action sequence gets display order 1.
        /// </summary>
        private static Action Sequence(string name, params Action.ActionVM[] actions) =>
            EventLoggerService.Item(name, 1, new Action { Actions = actions.ToList() });

        /// <summary>
        /// Builds one action aimed at a single target marked as the start, carrying the increment
        /// or replacement value for the action types that use them.
        /// </summary>
        private static Action.ActionVM Step(ActionType type, Guid target, double incrementBy = 0, string value = "") =>
            new Action.ActionVM { ID = Guid.NewGuid(), TypeOfAction = type, IncrementBy = incrementBy, ReplacementValue = value,
                TargetIDs = new List<Action.ActionTargetViewModel> { new Action.ActionTargetViewModel { ID = target, IsStart = true } } };

        /// <summary>
        /// Giving a group name also makes the button forced-order; a null group leaves it free.
        /// </summary>
        private static ManualTriggerItemViewModel Button(string name, int order, bool multiPress, string group = null, params Guid[] sequences) =>
            EventLoggerService.Item(name, order, new ManualTriggerItemViewModel { IsMultiPress = multiPress, ButtonGroupName = group, IsForcedOrder = group != null,
                TriggeredActions = sequences.Select(s => new SelectionOption<Guid> { Item = s }).ToList() });

        private FireTriggerMessage Press(Guid eventID, string user, Guid button) =>
            new FireTriggerMessage(eventID, "127.0.0.1", user, "admin") { TriggerID = button };

        [Fact]
        public void ManualTriggerRunsItsSequenceAndTheEndedEventIsCompiled()
        {
            // Count is kept within 0..5, and Peak reports the maximum of its source.
            var count = EventLoggerService.Item("Count", 1, new ManualMetaItemViewModel<int> { MinValue = 0, MaxValue = 5 });
            var note = EventLoggerService.Item("Note", 2, new ManualMetaItemViewModel<string> { DefaultValue = "" });
            var peak = EventLoggerService.Item("Peak", 3, new SummaryMetaItemViewModel { CalcType = SummaryMetaItemViewModel.SummaryMetaItemType.MaximumValue,
                SourceType = SummaryMetaItemViewModel.SummaryMetaItemSource.MetaItem });
            // Peak's source is pointed at Count, which already has its ID from Item.
            peak.Source1.ID = count.ID;
            var output = EventLoggerService.Item("Counts", 1, new OutputItemViewModel { IsSnapshot = true });
            output.MetaItemsToLog.Add(new SelectionOption<Guid> { Item = count.ID });
            // The sequence adds 1 to Count and then writes one row of the snapshot output.
            var sequence = Sequence("Count up", Step(ActionType.IncrementNumericMetaItem, count.ID, incrementBy: 1), Step(ActionType.Output, output.ID));
            var countButton = Button("Count", 1, true, null, sequence.ID);
            // Once is single-press; First and Second share group G, so they must be pressed in
            // order.
            var once = Button("Once", 2, false);
            var first = Button("First", 3, true, "G");
            var second = Button("Second", 4, true, "G");
            var templateID = _service.AddTemplate(count, note, peak, output, sequence, countButton, once, first, second);

            var evt = Client.StartTemplate(templateID);
            // A fresh user GUID keeps this test's join and presses apart from other tests on the
            // shared service.
            var user = Guid.NewGuid().ToString();
            Assert.True(Client.JoinEvent(new JoinEventMessage(evt.EventID, "127.0.0.1", user, "admin")));
            Assert.Contains(Client.ListEvents(new ListEventsMessage { UserName = "admin", TemplateID = templateID, OnlyShowActive = true }), e => e.EventID == evt.EventID);

            Assert.True(Client.FireTrigger(Press(evt.EventID, user, countButton.ID)));
            // After one press Count goes from 0 to 1 and the output gains its first row; both are
            // polled instead of read at once.
            EventLoggerService.WaitFor(() => _service.Value(evt.EventID, count.ID) == "1");
            EventLoggerService.WaitFor(() => Client.GetOutputStates(evt.EventID).Single().RowCount == 1);
            Assert.True(_service.Hub.WasCalled("SendManualTriggerPressed"));

            // Meta item values are clamped to the item's range.
            Assert.True(Client.UpdateMetaItem(new UpdateMetaItemMessage(evt.EventID, "127.0.0.1", user, "admin") { MetaItemID = count.ID, UpdatedNumeric = 9 }));
            // Setting 9 on an item limited to 0..5 stores 5.
            Assert.Equal("5", _service.Value(evt.EventID, count.ID));
            // The ampersand and angle brackets check that the text comes back unchanged in the
            // run's stored meta item updates.
            Assert.True(Client.UpdateMetaItem(new UpdateMetaItemMessage(evt.EventID, "127.0.0.1", user, "admin") { MetaItemID = note.ID, UpdatedString = "R&D <1>" }));

            // A single-press button, and a forced-order group pressed out of order, then in order.
            Assert.True(Client.FireTrigger(Press(evt.EventID, user, once.ID)));
            // A second press of a single-press button is refused.
            Assert.False(Client.FireTrigger(Press(evt.EventID, user, once.ID)));
            // Second before First is refused in the forced-order group; after First it is
            // accepted.
            Assert.False(Client.FireTrigger(Press(evt.EventID, user, second.ID)));
            Assert.True(Client.FireTrigger(Press(evt.EventID, user, first.ID)));
            Assert.True(Client.FireTrigger(Press(evt.EventID, user, second.ID)));

            Assert.True(Client.EndEvent(evt.EventID));
            EventLoggerService.WaitFor(() => _service.Hub.Calls.Any(c => (string)c["M"] == "EventDataFilesCreated" && (string)c["A"][1] == evt.EventID.ToString()));
            var result = XDocument.Load(Path.Combine(_service.EventDataFolder, evt.EventID + ".xml"));
            var data = result.Root.Element("EventData");
            // The single output row holds the pressing button's name, then Count's value at that
            // moment: "Count,1".
            Assert.Equal("Count,1", data.Element("Outputs").Elements("Output").Single(o => (string)o.Attribute("output-id") == output.ID.ToString()).Element("DataItem").Value);
            // The last Peak entry is 5, the maximum Count reached after the clamped update.
            Assert.Equal("5", data.Element("MetaItems").Elements("MetaItem").Last(m => (string)m.Attribute("metaitem-id") == peak.ID.ToString()).Value);
            Assert.Contains(Client.GetEventRunMetaItemUpdates(evt.EventID), u => u.MetaItemID == note.ID && u.Value == "R&D <1>");
            Assert.True(File.Exists(Path.Combine(_service.EventDataFolder, evt.EventID + ".legacy.zip")));

            // Deleting the event's data removes its compiled XML file.
            Assert.True(Client.DeleteEventData(evt.EventID, false));
            Assert.False(File.Exists(Path.Combine(_service.EventDataFolder, evt.EventID + ".xml")));
        }

        /// <summary>
        /// A sensor listed last in an output, with no observation yet, keeps its empty column in
        /// the row written.
        /// </summary>
        [Fact]
        public void OutputRowKeepsTheEmptyColumnOfAnUnobservedLastSensor()
        {
            var note = EventLoggerService.Item("Note", 1, new ManualMetaItemViewModel<string> { DefaultValue = "a" });
            var output = EventLoggerService.Item("Notes", 1, new OutputItemViewModel { IsSnapshot = true });
            output.MetaItemsToLog.Add(new SelectionOption<Guid> { Item = note.ID });
            // The sensor is a random GUID that no observation carries, listed after the note.
            output.SensorsToLog.Add(new SelectionOption<Guid> { Item = Guid.NewGuid(), DisplayOrder = 1 });
            var sequence = Sequence("Write", Step(ActionType.Output, output.ID));
            var write = Button("Write", 1, true, null, sequence.ID);
            var evt = Client.StartTemplate(_service.AddTemplate(note, output, sequence, write));
            var user = Guid.NewGuid().ToString();
            Assert.True(Client.JoinEvent(new JoinEventMessage(evt.EventID, "127.0.0.1", user, "admin")));

            Assert.True(Client.FireTrigger(Press(evt.EventID, user, write.ID)));
            EventLoggerService.WaitFor(() => Client.GetOutputStates(evt.EventID).Single().RowCount == 1);
            // The row is the button name, the note's value "a", then an empty sensor column, hence
            // the trailing comma.
            using (var ctx = new callarelEntities())
                Assert.Equal("Write,a,", ctx.event_output_value.Single(o => o.event_id == evt.EventID).value);

            Assert.True(Client.EndEvent(evt.EventID));
            EventLoggerService.WaitFor(() => _service.Hub.Calls.Any(c => (string)c["M"] == "EventDataFilesCreated" && (string)c["A"][1] == evt.EventID.ToString()));
            Assert.True(Client.DeleteEventData(evt.EventID, false));
        }

        [Fact]
        public void SensorRuleFiresItsAutoTrigger()
        {
            var sensorID = Guid.NewGuid();
            var state = EventLoggerService.Item("State", 1, new ManualMetaItemViewModel<string> { DefaultValue = "cold" });
            var sequence = Sequence("Warm up", Step(ActionType.ChangeManualMetaItem, state.ID, value: "hot"));
            // The rule is met when the sensor's value is above 10.
            var rule = new AutoTriggerItemViewModel.TriggerRuleSensor { ID = Guid.NewGuid(), DataFieldID = sensorID, Operator = ">", Limit = 10 };
            // A new auto trigger starts with a single rule group; the sensor rule is added to that
            // group, and Single throws if there is ever more than one.
            var hot = EventLoggerService.Item("Hot", 3, new AutoTriggerItemViewModel { TriggeredActions = { new SelectionOption<Guid> { Item = sequence.ID } } });
            ((AutoTriggerItemViewModel.TriggerRuleGroup)hot.TriggerRules.Single()).RulesInGroup.Add(rule);
            var evt = Client.StartTemplate(_service.AddTemplate(state, sequence, hot));
            // Before any observation the meta item keeps its default.
            Assert.Equal("cold", _service.Value(evt.EventID, state.ID));

            // An observation of 12.5 for that sensor, pushed as the DataHub's OnObservationMade,
            // exceeds the limit of 10, so the sequence setting State to hot should run.
            _service.Hub.Push("DataHub", "OnObservationMade", JToken.FromObject(ObservationFactory.Create(SourceIdFactory.Unknown(sensorID, ""), DateTime.UtcNow, "12.5")));
            EventLoggerService.WaitFor(() => _service.Value(evt.EventID, state.ID) == "hot");
            // The auto trigger's diagnostics are stored under the event logger's own user.
            using (var ctx = new callarelEntities())
                Assert.Contains(ctx.event_diagnostics_log.Where(l => l.event_id == evt.EventID).ToList(), l => l.message == "AutoTrigger fired: Hot");

            Assert.True(Client.EndEvent(evt.EventID));
            EventLoggerService.WaitFor(() => _service.Hub.Calls.Any(c => (string)c["M"] == "EventDataFilesCreated" && (string)c["A"][1] == evt.EventID.ToString()));
            Assert.True(Client.DeleteEventData(evt.EventID, false));
        }
    }
}
