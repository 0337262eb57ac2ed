using System;
using System.IO;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.Tests.Cfe;
using CALLAREL.Web.Areas.CFE.Controllers;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class CfeEditorTests
    {
        /// <summary>
        /// The configuration editor's Apply: the edited serial port, posted to CacheChanges, is
        /// wired into the working configuration and its editor comes back.
        /// </summary>
        [Fact]
        public void SerialPortEditIsCachedAndItsEditorReturned()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                var port = WorkingConfigurationTests.BuildConfiguration(repo, out _);
                var controller = new ConfigModelController(repo, new AppSettingsRepository(), null);
                var http = new HttpContext(new HttpRequest("", "http://localhost/CFE/ConfigModel/CacheChanges", ""), new HttpResponse(new StringWriter()));
                http.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()) }, "ApplicationCookie"));
                controller.ControllerContext = new ControllerContext(new HttpContextWrapper(http), new RouteData(), controller);
                var reference = ReferenceModel.Instance;
                var edited = new ComInterfaceModel { ID = port.ID, State = CallarelModelState.Modified, DisplayName = "GPS port", DisplayOrder = 1, IsEnabled = true,
                    ComPort = 9, BaudRate = 9600, DataBits = 8, Parity = reference.Parities[3], StopBits = reference.StopBits[1], FlowControl = reference.FlowControls[1] };

                var answer = controller.CacheChanges(edited);
                Assert.True(answer is PartialViewResult, Newtonsoft.Json.JsonConvert.SerializeObject((answer as JsonResult)?.Data));
                var result = (PartialViewResult)answer;

                Assert.Equal("_EditConfigModel", result.ViewName);
                var working = (ComInterfaceModel)repo.GetWorkingConfigModel(port.ID);
                Assert.Same(working, result.Model);
                Assert.Equal(9, working.ComPort);
                Assert.Equal(9600, working.BaudRate);
                Assert.Equal("GPS port", working.DisplayName);
            }
        }
    }
}
