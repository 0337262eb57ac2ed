/*
 * Tests of the configuration editor's server side: ConfigModelController, CollectionUtilities and
 * CallarelFileController, each run over a repository from WorkingConfigurationTests.NewRepository
 * that is disposed when its test ends. Tests usually seed a configuration with BuildConfiguration,
 * call the action or utility the way the browser would, and then read the result back with
 * GetWorkingConfigModel, SaveWorkingConfiguration or ValidateWorkingConfiguration. Controllers
 * that need a signed-in user get one from NewController, which builds a real HttpContext. That
 * HttpContext is why the class is in the SystemWeb collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.Exceptions;
using CALLAREL.Tests.Acq;
using CALLAREL.Tests.Cfe;
using CALLAREL.Validation;
using CALLAREL.Web.Areas.CFE.Controllers;
using CALLAREL.Web.Areas.CFE.Infrastructure;
using Kendo.Mvc.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class CfeEditorTests
    {
        /// <summary>The configuration editor's controller over the repository, as a signed-in administrator calls it.</summary>
        private static ConfigModelController NewController(WorkingConfigurationRepository repo, string url)
        {
            var controller = new ConfigModelController(repo, new AppSettingsRepository(), null);
            // The empty file name and query leave only the URL, which becomes the request path the
            // action sees.
            var http = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()));
            // Every call gets a new Guid as the user id. The non-empty authentication type makes
            // the identity count as authenticated.
            http.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()) }, "ApplicationCookie"));
            // With the context attached, the controller's User and HttpContext resolve to the
            // objects built above.
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(http), new RouteData(), controller);
            return controller;
        }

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
                var controller = NewController(repo, "http://localhost/CFE/ConfigModel/CacheChanges");
                var reference = ReferenceModel.Instance;
                // State Modified with the existing port's ID makes this an edit of that port, not
                // an addition.
                var edited = new ComInterfaceModel { ID = port.ID, State = CallarelModelState.Modified, DisplayName = "GPS port", DisplayOrder = 1, IsEnabled = true,
                    ComPort = 9, BaudRate = 9600, DataBits = 8, Parity = reference.Parities[3], StopBits = reference.StopBits[1], FlowControl = reference.FlowControls[1] };

                var answer = controller.CacheChanges(edited);
                // If the answer is not a partial view, its Data (when it is a JsonResult) becomes
                // the failure message, so the refusal reason shows in the test output.
                Assert.True(answer is PartialViewResult, Newtonsoft.Json.JsonConvert.SerializeObject((answer as JsonResult)?.Data));
                var result = (PartialViewResult)answer;

                Assert.Equal("_EditConfigModel", result.ViewName);
                var working = (ComInterfaceModel)repo.GetWorkingConfigModel(port.ID);
                // Same, not Equal: the view's model is the stored working instance itself.
                Assert.Same(working, result.Model);
                Assert.Equal(9, working.ComPort);
                Assert.Equal(9600, working.BaudRate);
                Assert.Equal("GPS port", working.DisplayName);
            }
        }

        /// <summary>
        /// The installed COM port, whose receiver has no type, is moved among the top-level
        /// interfaces while a Calculated interface (not installable) is one of them.
        /// </summary>
        [Fact]
        public void InstalledPortMovesBesideCalculatedInterface()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                // The port is fetched again so the change below applies to the working instance
                // held by the repository.
                var port = (ComInterfaceModel)repo.GetWorkingConfigModel(WorkingConfigurationTests.BuildConfiguration(repo, out _).ID);
                ((PhysicalDeviceModel)port.CurrentlyInstalledModel).Type.SelectedRefModel = null;
                // The Calculated interface joins the top level at position 1, beside the port.
                repo.AddWorkingConfigModel(new DerivedInterfaceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "Wind", DisplayOrder = 1, IsEnabled = true });

                // The port moves to position 2 even though the Calculated interface is among its
                // top-level neighbours.
                new CollectionUtilities(repo).MoveTopLevelConfigModel(port, 2);

                Assert.Equal(2, repo.GetWorkingConfigModel(port.ID).DisplayOrder);
            }
        }

        /// <summary>A child owned by two models and released by the second keeps its back-link to the first.</summary>
        [Fact]
        public void ChildReleasedByOneOfTwoOwnersKeepsTheOther()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                var child = new DerivedInterfaceModel { ID = Guid.NewGuid() };
                var first = new DerivedInterfaceModel { ID = Guid.NewGuid() };
                var second = new DerivedInterfaceModel { ID = Guid.NewGuid() };
                var utilities = new CollectionUtilities(repo);
                utilities.AddOwnerRelationship(child, first);
                utilities.AddOwnerRelationship(child, second);

                // Only the second ownership is removed; the first should survive.
                utilities.RemoveOwnerRelationship(child, second);

                // Single also checks that exactly one OwnedBy relationship is left.
                Assert.Equal(first.ID, child.Relationships.Single(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel.ID);
            }
        }

        /// <summary>An uploaded file as the browser posts it.</summary>
        private class PostedFile : HttpPostedFileBase
        {
            private readonly MemoryStream _data;

            /// <summary>
            /// The text is stored as ASCII bytes and served from memory.
            /// </summary>
            public PostedFile(string name, string type, string data) { FileName = name; ContentType = type; _data = new MemoryStream(Encoding.ASCII.GetBytes(data)); }

            public override string FileName { get; }

            public override string ContentType { get; }

            /// <summary>
            /// The stream's long length is narrowed to int.
            /// </summary>
            public override int ContentLength => (int)_data.Length;

            public override Stream InputStream => _data;

            /// <summary>
            /// ToArray copies the whole buffer whatever the stream's position, so a read before
            /// SaveAs does not shorten the file.
            /// </summary>
            public override void SaveAs(string filename) => File.WriteAllBytes(filename, _data.ToArray());
        }

        /// <summary>
        /// A device's calibration upload (as _PhysicalDevice posts it) of a Windows program, which
        /// a Debian browser declares as application/x-msdos-program, is refused; a text file is taken.
        /// </summary>
        [Fact]
        public void CalibrationUploadOfAProgramIsRefused()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                var controller = new CallarelFileController(repo);
                // Each upload targets a fresh Guid as the owning model, with both flags false.
                Func<PostedFile, ActionResult> upload = f => controller.UploadFile(new[] { f }, false, false, Guid.NewGuid(), FileProperty.CalibrationFile);

                // The expected message has two spaces after the colon, and it must match exactly.
                Assert.Equal("An error was encountered:  Executable files cannot be uploaded.",
                    (upload(new PostedFile("setup.exe", "application/x-msdos-program", "MZ\x90\0\x03\0")) as ContentResult)?.Content);
                // A new Guid in the text makes the file's bytes differ on every run.
                Assert.IsType<JsonResult>(upload(new PostedFile("cal.txt", "text/plain", "offset 0.5 " + Guid.NewGuid())));
            }
        }

        /// <summary>
        /// A Calculated interface added in the editor saves with the message it comes with, which
        /// then becomes a true wind message: the function's parameters as the editor lists them
        /// (one the trigger) and two result fields at positions 1 and 2. A save while a result
        /// field has no units is refused, and once it has them the configuration saves and its
        /// derived models validate.
        /// </summary>
        [Fact]
        public void CalculatedTrueWindMessageSavesAndValidates()
        {
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                // The message to compute from is attached to the configuration returned by
                // BuildConfiguration.
                var wind = AcqModels.Message(WorkingConfigurationTests.BuildConfiguration(repo, out _), new DelimitedMessageDefModel());
                repo.AddWorkingConfigModel(wind);
                // Five base fields at positions 1 to 5, one per category, in the order the
                // parameters are bound below.
                var bases = new[] { "Speed Over Ground", "Course Over Ground True", "Heading True", "Relative Wind Speed", "Relative Wind Direction" }
                    .Select((category, i) => AcqModels.Field(wind, (short)(i + 1), category)).ToList();
                bases.ForEach(repo.AddWorkingConfigModel);
                var controller = NewController(repo, "http://localhost/CFE/ConfigModel/Add");
                // Reads addedConfigModelID from the action's JSON; when it is absent, the
                // exception carries the whole payload.
                Func<JsonResult, Guid> added = r => JObject.FromObject(r.Data).Value<Guid?>("addedConfigModelID") ?? throw new Exception(JObject.FromObject(r.Data).ToString());

                // A null parent ID makes the new Calculated interface top-level.
                var derivedInterface = (DerivedInterfaceModel)repo.GetWorkingConfigModel(added(controller.Add(new DerivedInterfaceModel { State = CallarelModelState.Added, DisplayName = "Wind", IsEnabled = true }, null)));
                Assert.True(repo.SaveWorkingConfiguration());
                // Single: the interface was added with exactly one message definition.
                var message = ((DerivedInterfaceModel)repo.GetWorkingConfigModel(derivedInterface.ID)).MessageDefinitions.Single();
                // Lists the editor's parameters for calculation function 5.
                var parameters = ((DataSourceResult)controller.GetCalculationParameters(new DataSourceRequest(), 5).Data).Data.Cast<CalculationParameterModel>().ToList();
                // Parameters are bound to bases by position, so more than five parameters would
                // throw here.
                for (int i = 0; i < parameters.Count; i++) parameters[i].ParameterBaseDataFieldDefId = bases[i].ID;
                // The last parameter is the trigger that recomputes on update.
                parameters.Last().IsComputeOnUpdate = true;
                controller.CacheChanges(new DerivedMessageDefModel { ID = message.ID, State = CallarelModelState.Modified, DisplayName = "True wind", IsEnabled = true, IsLogged = true,
                    TerminationCharacter = message.TerminationCharacter, CalculationExpression = "TrueWind(sog, cog, heading, relativeWindSpeed, relativeWindDirection)",
                    CalculationFunctionId = 5, CalculationFunctionCategoryId = 2, CalculationParameters = parameters });
                // Reuses the message's field with this display name if there is one, else adds
                // one. It then sets the category whose name equals the field name (First throws if
                // there is none) and the units by id, or none.
                Func<string, short, int?, DerivedDataFieldDefModel> result = (name, position, units) =>
                {
                    var field = new DerivedDataFieldDefModel { State = CallarelModelState.Modified, DisplayName = name, CalcResultName = name, DataFieldPosition = position };
                    field.ID = message.DataFieldDefinitions.FirstOrDefault(f => f.DisplayName == name)?.ID ?? added(controller.Add(new DerivedDataFieldDefModel { State = CallarelModelState.Added, DisplayName = name }, message.ID));
                    field.Category.SelectedRefModel = ReferenceModel.Instance.DataFieldCategories.Values.First(c => c.Name == name);
                    field.Units.SelectedRefModel = units.HasValue ? ReferenceModel.Instance.Units[units.Value] : null;
                    controller.CacheChanges(field);
                    return field;
                };
                var direction = result("True Wind Direction", 1, 4);
                var speed = result("True Wind Speed", 2, null);

                // Saving fails while True Wind Speed has no units.
                Assert.Throws<WorkingConfigurationException>(() => repo.SaveWorkingConfiguration());
                // The second call finds the field by name and only adds units 6.
                result("True Wind Speed", 2, 6);
                Assert.True(repo.SaveWorkingConfiguration());
                var saved = (DerivedMessageDefModel)repo.GetWorkingConfigModel(message.ID);
                // All five parameter bindings were saved with the message.
                Assert.Equal(5, saved.CalculationParameters.Count());
                // Only errors above Warning on the four new models fail the test.
                Assert.DoesNotContain(repo.ValidateWorkingConfiguration(), e => new[] { derivedInterface.ID, message.ID, direction.ID, speed.ID }.Contains(e.ConfigModelID) && e.Level != ErrorLevel.Warning);
            }
        }
    }
}
