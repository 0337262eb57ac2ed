using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.Web.Areas.Template.Controllers;
using Xunit;

namespace CALLAREL.Tests.Web
{
    /// <summary>
    /// Reads the database, so it stays out of the "SystemWeb" collection: its request is a plain
    /// HttpContextBase, which does not start System.Web's runtime (and its configuration swap).
    /// </summary>
    public class TemplateEditorTests
    {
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
        [Fact]
        public void WidgetIsCreatedAndItsEditSaved()
        {
            var admin = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "0a9b8c7d-0001-4000-8000-000000000001"), new Claim(ClaimTypes.Name, "admin") }, "ApplicationCookie"));
            var settings = new AppSettingsRepository();
            var files = new CallarelFileRepository(settings);
            var reference = new ReferenceRepository(settings);
            var devices = new DeviceConfigurationRepository(reference, settings, files);
            var templates = new EditableTemplateRepository(devices, reference, admin, settings, files, null);
            var controller = new HomeController(templates, devices, reference, settings, null, null);
            controller.ControllerContext = new ControllerContext(new Request { User = admin }, new System.Web.Routing.RouteData(), controller);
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
    }
}
