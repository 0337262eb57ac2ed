using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.Validation;
using CALLAREL.Web.Areas.Template.Models;
using Newtonsoft.Json.Linq;
using CALLAREL.Web.Areas.Template.Controllers;
using Xunit;

namespace CALLAREL.Tests.Web
{
    /// <summary>
    /// Reads the database, so it stays out of the "SystemWeb" collection: its request is a plain
    /// HttpContextBase, which does not start System.Web's runtime (and its configuration swap).
    /// </summary>
    public class TemplateEditorTests : IDisposable
    {
        /// <summary>
        /// The editor's hub notices build SignalR's global hub manager, which lists the hubs of the
        /// assemblies loaded by then: a fresh one lets later hosts find theirs (ConfigHub).
        /// </summary>
        public void Dispose() => Microsoft.AspNet.SignalR.GlobalHost.DependencyResolver = new Microsoft.AspNet.SignalR.DefaultDependencyResolver();

        /// <summary>The request the editor's actions run in: the signed-in user and a session.</summary>
        private class Request : HttpContextBase
        {
            private readonly Session _session = new Session();

            public override System.Security.Principal.IPrincipal User { get; set; }

            public override HttpSessionStateBase Session => _session;
        }

        private class Session : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public override object this[string name] { get => _values.TryGetValue(name, out var v) ? v : null; set => _values[name] = value; }
        }

        /// <summary>
        /// A radial gauge made from the Displays page (CreateTemplateImmediate) keeps the seeded type
        /// (no copy of the type row), and an edit of it posted to UpdateEditedTemplate is saved.
        /// </summary>
        /// <summary>The Displays pages' controller as the admin's request finds it.</summary>
        internal static HomeController Displays(out EditableTemplateRepository templates)
        {
            var admin = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "0a9b8c7d-0001-4000-8000-000000000001"), new Claim(ClaimTypes.Name, "admin") }, "ApplicationCookie"));
            var settings = new AppSettingsRepository();
            var files = new CallarelFileRepository(settings);
            var reference = new ReferenceRepository(settings);
            var devices = new DeviceConfigurationRepository(reference, settings, files);
            templates = new EditableTemplateRepository(devices, reference, admin, settings, files, null);
            var controller = new HomeController(templates, devices, reference, settings, new EventLoggerRepository_MySQL(devices, templates, settings), null);
            controller.ControllerContext = new ControllerContext(new Request { User = admin }, new System.Web.Routing.RouteData(), controller);
            return controller;
        }

        [Fact]
        public void WidgetIsCreatedAndItsEditSaved()
        {
            var controller = Displays(out var templates);
            int TypeCount() { using (var db = new callarelEntities()) return db.template_type.Count(); }
            var types = TypeCount();

            var created = (EditableTemplateViewModel)controller.CreateTemplateImmediate(4, "Test gauge " + Guid.NewGuid(), "made", "", "None").Data;
            Assert.Equal(types, TypeCount());
            Assert.Equal(4, templates.GetTemplateModel(created.TemplateId).UpdateTemplate().template_type_id);

            created.TemplateDescription = "edited";
            var result = controller.UpdateEditedTemplate(created).Data;
            Assert.Equal("Update successful", result.GetType().GetProperty("msg").GetValue(result));
            Assert.Equal("edited", templates.GetTemplateModel(created.TemplateId, true).Description);
        }
    

        /// <summary>The event document the editor sends for a template with no items.</summary>
        private static JObject EmptyEventDocument(EventTemplateViewModel blank)
        {
            var doc = JObject.FromObject(blank);
            foreach (var category in blank.Categories)
                doc[category.Category.ToString().ToLowerInvariant()] = new JArray();
            return doc;
        }

        /// <summary>
        /// An event template's document (as the editor sends it) whose manual trigger starts no
        /// action sequence is reported by ValidateViewModel.
        /// </summary>
        [Fact]
        public void EventTriggerWithoutActionSequenceIsReported()
        {
            var controller = Displays(out _);
            var blank = new EventTemplateViewModel();
            var doc = EmptyEventDocument(blank);
            var trigger = JObject.FromObject(blank.ManualTrigger.BlankObject);
            trigger["ID"] = Guid.NewGuid();
            trigger["Name"] = "Start cast";
            doc["manualtriggers"] = new JArray(trigger);

            var result = (TemplateUpdateReturnViewModel)controller.ValidateViewModel(new EventTemplateViewModel { TemplateName = "Cast", modelAsJSON = Uri.EscapeDataString(doc.ToString()) }).Data;

            Assert.Contains(result.details, e => e.PropertyName == "TriggeredActions" && e.Level == ErrorLevel.Error);
        }

        /// <summary>
        /// A meta item and a button of one name get the editor's duplicate-name message from
        /// ValidateViewModel.
        /// </summary>
        [Fact]
        public void ItemsOfOneNameAreReported()
        {
            var controller = Displays(out _);
            var blank = new EventTemplateViewModel();
            var doc = EmptyEventDocument(blank);
            var count = JObject.FromObject(blank.MetaItemTemplates.First(t => t.TypeOfBlank == "Manual - Integer").BlankObject);
            count["ID"] = Guid.NewGuid();
            count["Name"] = "Count";
            doc["metaitems"] = new JArray(count);
            var button = JObject.FromObject(blank.ManualTrigger.BlankObject);
            button["ID"] = Guid.NewGuid();
            button["Name"] = "Count";
            doc["manualtriggers"] = new JArray(button);

            var result = (TemplateUpdateReturnViewModel)controller.ValidateViewModel(new EventTemplateViewModel { TemplateName = "Cast", modelAsJSON = Uri.EscapeDataString(doc.ToString()) }).Data;

            Assert.Contains(result.details, e => e.PropertyName == "Name" && e.ErrorMessage == "2 elements found with label/name 'Count'");
        }

        /// <summary>
        /// An automatic trigger of rule groups switched to start/stop keeps its own icon, and with
        /// two groups the switch leaves no rule.
        /// </summary>
        [Fact]
        public void AutoTriggerOfRuleGroupsSwitchedToStartStop()
        {
            var trigger = new CALLAREL.TemplateManagerModel.ViewModels.Events.AutoTriggerItemViewModel { IsStartStopTrigger = true };
            Assert.Equal("fa fa-magic", trigger.FontAwesomeIcon);
            trigger.TriggerRules.Add(new CALLAREL.TemplateManagerModel.ViewModels.Events.AutoTriggerItemViewModel.TriggerRuleGroup());
            trigger.IsStartStopTrigger = true;
            Assert.Empty(trigger.TriggerRules);
        }

        /// <summary>A sensor rule's limit written under a comma decimal separator loads the same under a dot one.</summary>
        [Fact]
        public void SensorRuleLimitSurvivesCultureChange()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                var xml = new CALLAREL.TemplateManagerModel.ViewModels.Events.AutoTriggerItemViewModel.TriggerRuleSensor { ID = Guid.NewGuid(), Operator = ">", Limit = 1.5 }.ToXML();
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Assert.Equal(1.5, new CALLAREL.TemplateManagerModel.ViewModels.Events.AutoTriggerItemViewModel.TriggerRuleSensor(xml).Limit);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }
    }
}
