/*
 * Serves the home dashboard and a set of small helper endpoints. Actions return the main page;
 * partial views the page loads separately (QA/QC reference lists, templates needing review, recent
 * window arrangements, disk usage, service status); help material; and JSON for coordinate
 * conversion, tutorial videos and configuration validity. Feedback tickets are posted as work
 * items to Azure DevOps through its work item client. The repositories given to the three-argument
 * constructor are shared by the actions. Disk usage is read from the site's own /svc endpoint and,
 * when a separate database server is configured, from the same endpoint on that host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.IdentityModels;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.VesselProfileRepositories;
using CALLAREL.WCF.Helpers;
using CALLAREL.Web.Models;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;
using NLog;
using RENVARIA.Common.Extensions;
using RENVARIA.Common.Encryption;

using System.IO;

namespace CALLAREL.Web.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Template repository used by the templates-needing-review and recent-arrangements
        /// partials.
        /// </summary>
        private IEditableTemplateRepository _templateRepo;
        /// <summary>
        /// Configuration repository that supplies the QA/QC reference lists and the
        /// current-configuration validity message.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configRepository;
        /// <summary>
        /// Application settings source, read here only for the database server name used in the
        /// disk usage check.
        /// </summary>
        private IAppSettingsRepository _appSettings;

        protected Logger _logger = LogManager.GetCurrentClassLogger();
        
        public HomeController(IDeviceConfigurationRepository configRepository){}

        public HomeController(IEditableTemplateRepository templateRepo, IDeviceConfigurationRepository configRepository, IAppSettingsRepository appSettings)
        {
            _templateRepo = templateRepo;
            _configRepository = configRepository;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Output caching is turned off so the logoff flag carried in TempData is read fresh on
        /// every request instead of from a cached page.
        /// </summary>
        [OutputCache(NoStore = true, Duration = -1, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.None)]
        public ActionResult Index(bool isWindowsLogoff = false)
        {
            // On a logoff request the flag is stored in TempData and the browser is redirected to
            // a clean Index URL. The redirected request then reads the flag once, since TempData
            // survives exactly one following read.
            if (isWindowsLogoff)
            {
                TempData["IsWindowsLogoff"] = true;
                return RedirectToAction("Index", "Home");
            }

            ViewBag.IsWindowsLogoff = TempData["IsWindowsLogoff"];

            return View();
        }

        public PartialViewResult _indexPartial()
        {
            // Turns the quality function and severity dictionaries into ID/Name pairs so the
            // monitor view can fill its filter lists.
            Areas.QAQC.Models.QAQCMonitorViewModel vm = new Areas.QAQC.Models.QAQCMonitorViewModel
            {
                FunctionTypes = _configRepository.Reference.QualityFunctions.Values.Select(f => new DTObj<int> { ID = f.ID, Name = f.Name }).ToList(),
                SeverityTypes = _configRepository.Reference.QualitySeverities.Values.Select(f => new DTObj<int> { ID = f.ID, Name = f.Name }).ToList()
            };

            return PartialView("~/Views/Home/Partials/_indexPartial.cshtml", vm);
        }


        public ActionResult License()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ViewResult Contact()
        {
            return View();
        }

        public ActionResult Help()
        {
            return View(this.GetTutorialVideos());
        }

        public ViewResult CreateTicket()
        {
            return View(new DevOpsWorkItemModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CreateTicket(DevOpsWorkItemModel vm)
        {
            // The profile repository is taken from the dependency resolver here rather than
            // injected, because only this action needs it. If the profile has no VInfo, the
            // null-conditional leaves the ship name empty.
            IVesselProfileRepository profileRepository = DependencyResolver.Current.GetService<IVesselProfileRepository>(); 
            string shipName = profileRepository.GetProfiles().VInfo?.Name;

            // The prefix uses literal backslash-n sequences, and any real CR or LF in the user's
            // text is also turned into literal \r or \n. For example, a ship "A", a user "bob" and
            // the text "hi⏎there" become the single line Ship: A\nUsername: bob\n\nhi\nthere.
            vm.Description = $"Ship: {shipName}\\nUsername: {User.Identity.Name}\\n\\n{vm.Description}".Replace("\r", "\\r").Replace("\n", "\\n");

            // The true or false outcome is handed to the returned view through TempData so it can
            // show whether the ticket was created.
            TempData["TicketCreated"] = createFeedbackTicket("CALLAREL", vm);
            return View();
        }

        /// <summary>
        /// Builds a JSON patch document with title, HTML description and area path, then creates an
        /// "Issue" work item in the SEG project. The project name argument appears only in the
        /// description heading, not in where the item is created. Returns false when the create
        /// call fails with an AggregateException. Failures before the try block, such as in
        /// connection setup, still propagate to the caller.
        /// </summary>
        private bool createFeedbackTicket(string nameOfDevOpsProject, DevOpsWorkItemModel vm)
        {
            var url = new Uri("https://dev.azure.com/renvaria");

            //Create the patch object
            var patchDocument = new JsonPatchDocument();
            string pat = System.Configuration.ConfigurationManager.AppSettings["PAT_CreateTickets"];

            // A token in app settings is stored encrypted and is decrypted before use. When the
            // setting is blank, the token comes from an environment variable of the same name,
            // unencrypted.
            if (String.IsNullOrWhiteSpace(pat))
            {
                pat = Environment.GetEnvironmentVariable("PAT_CreateTickets");
            }
            else
            {
                pat = EncryptionManager.DecryptString(pat).ConvertToInsecureString();
            }

            // Azure DevOps accepts a personal access token as the password of basic credentials,
            // so the user name is left empty.
            var creds = new VssBasicCredential(string.Empty, pat);

            patchDocument.Add(
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.Title",
                    Value = vm.Title
                }
            );

            patchDocument.Add(
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.Description",
                    Value = $"<h4>User Feedback for '{nameOfDevOpsProject}'</h4><p>Submitted By: {vm.Email}</p><hr><br><p>{vm.Description}</p><br>"
                }
            );

            patchDocument.Add(
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.AreaPath",
                    Value = "SEG\\User Feedback"
                }
            );

            var connection = new VssConnection(url, (VssCredentials)creds);
            WorkItemTrackingHttpClient witClient = connection.GetClient<WorkItemTrackingHttpClient>();
            try
            {
                //Create the workitem
                var result = witClient.CreateWorkItemAsync(patchDocument, "SEG", "Issue").Result;

                //Retrieve the new id of WorkItem created
                Console.WriteLine("Issue Successfully Created: Issue #{0}", result.Id);
            }
            catch (AggregateException aex)
            {
                Console.WriteLine("Error creating issue: {0}", aex.InnerException.Message);
                return false;
            }

            return true;

        }

        public PartialViewResult CallarelTemplatesNeedingAttentionPartial()
        {
            IEnumerable<DTObj<Guid>> templatesNeedingAttention = _templateRepo.GetTemplatesNeedingReview();

            return PartialView("~/Views/Home/Partials/_troubledTemplates.cshtml", templatesNeedingAttention);
        }

        public PartialViewResult RecentArrangementsPartial()
        {
            Guid userId = User.Identity.GetUserIdAsGuid();
            IEnumerable<DTObj<Guid>> templates = _templateRepo.GetRecentWindowArrangements(userId, 15);
            return PartialView("~/Views/Home/Partials/_recentArrangements.cshtml", templates);
        }

        public PartialViewResult DiskUsagePartial()
        {
            List<DiskSpaceViewModel> diskSpaceList = new List<DiskSpaceViewModel>();

            // The local service URL reuses the scheme, host and port of the current request, so
            // the disk check reaches the same site that served the page.
            Uri uri = System.Web.HttpContext.Current.Request.Url;
            string rootPath = $"{uri.Scheme}://{uri.Host}:{uri.Port}";

            var url = $"{rootPath}/svc/GetCurrentDiskUsage";
            using (var httpClient = new HttpClient())
            {
                using (var response = httpClient.GetAsync(url).Result)
                {
                    diskSpaceList.AddRange(JsonConvert.DeserializeObject<IEnumerable<DiskSpaceViewModel>>(response.Content.ReadAsStringAsync().Result));
                }
            }

            // The remote query is skipped when no server is set or when it is localhost, which
            // would only repeat the local entries. Any failure reaching the remote host is
            // ignored, so the partial still renders with the local entries alone.
            try
            {
                string remoteServer = _appSettings.GetApplicationSetting("DatabaseServerName");

                if (!string.IsNullOrWhiteSpace(remoteServer) && remoteServer.ToLower().Trim() != "localhost")
                {
                    using (var httpClient = new HttpClient())
                    {
                        using (var response = httpClient.GetAsync($"{uri.Scheme}://{remoteServer}:{uri.Port}/svc/GetCurrentDiskUsage").Result)
                        {
                            List<DiskSpaceViewModel> tmp = JsonConvert.DeserializeObject<IEnumerable<DiskSpaceViewModel>>(response.Content.ReadAsStringAsync().Result).ToList();
                            // Remote entries are tagged with the configured server name so the
                            // view can tell them apart from local disks.
                            tmp.ForEach(du => du.HostName = remoteServer);

                            diskSpaceList.AddRange(tmp);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return PartialView("~/Views/Home/Partials/_diskSpaceUsage.cshtml", diskSpaceList);
        }

        public PartialViewResult CallarelServicesPartial()
        {
            List<CallarelServicesViewModel> callarelServicesList = new List<CallarelServicesViewModel>();

            foreach (var service in WcfClientUtils.GetServices())
            {
                // StartsWith here is case-sensitive, so only services whose display name begins
                // with upper-case CALLAREL are listed.
                if (service.DisplayName.StartsWith("CALLAREL"))
                {
                    CallarelServicesViewModel svm = new CallarelServicesViewModel
                    {
                        ServiceName = service.DisplayName,
                        IsRunning = service.Status == "Running",
                        Status = service.Status
                    };
                    callarelServicesList.Add(svm);
                }
            }

            // Sorting by service name gives the monitor a stable order whatever order the services
            // were enumerated in.
            return PartialView("~/Views/Home/Partials/_callarelServicesMonitor.cshtml", callarelServicesList.OrderBy(s => s.ServiceName).ToList());
        }

        public ActionResult GetHelpFile(string format)
        {
            switch (format)
            {
                case "pdf":
                    return File(Server.MapPath("~/App_Data/CALLAREL v5 User Manual.pdf"), "application/pdf", "CALLAREL v5 User Manual.pdf");
                case "chm":
                    return File(Server.MapPath("~/App_Data/CALLAREL v5 User Manual.chm"), "application/x-chm", "CALLAREL v5 User Manual.chm");
            }
            // Any format other than "pdf" or "chm" returns null, which MVC answers with an empty
            // response.
            return null;
        }

        public JsonResult ConvertGeoPointDDtoDDM(double dd)
        {
            // The value is always treated as a latitude. The sign is reported separately as
            // Negative (1 when dd is below zero), so the client adds the hemisphere itself.
            Coordinate.DegreesDecimalMinutes result = new Coordinate(CoordinateType.Latitude, dd).ToDDM();
            return Json(new { Degrees = result.Degrees, Minutes = result.Minutes, Negative = (dd < 0 ? 1 : 0) }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult ConvertGeoPointDDtoDMS(double dd)
        {
            Coordinate.DegreesDecimalMinutesSeconds result = new Coordinate(CoordinateType.Latitude, dd).ToDDMS();
            return Json(new { Degrees = result.Degrees, Minutes = result.Minutes, Seconds = result.Seconds, Negative = (dd < 0 ? 1 : 0) }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Excel_Export_Save(string contentType, string base64, string fileName)
        {
            // The client posts the exported file as base64 together with its content type. Invalid
            // base64 makes FromBase64String throw a FormatException.
            var fileContents = Convert.FromBase64String(base64);

            Response.AppendHeader("X-Content-Type-Options", "nosniff");

            // With no file name, a bare attachment disposition still makes the browser download
            // the content rather than display it.
            if (string.IsNullOrEmpty(fileName))
            {
                Response.AppendHeader("Content-Disposition", "attachment");
                return File(fileContents, contentType);
            }

            return File(fileContents, contentType, fileName);
        }

        public ActionResult TutorialVideos_Read([DataSourceRequest] DataSourceRequest request)
        {
            return Json(this.GetTutorialVideos().ToDataSourceResult(request));
        }

        /// <summary>
        /// Each subfolder of the tutorials folder is one module, and its .mp4 files are the videos.
        /// A poster image with the same base name and a .jpg extension is assumed to sit next to
        /// each video.
        /// </summary>
        private IEnumerable<TutorialVideo> GetTutorialVideos()
        {
            List<TutorialVideo> videos = new List<TutorialVideo>();

            foreach(var modDir in Directory.EnumerateDirectories(Server.MapPath("~/Content/videos/tutorials")))
            {
                string dirName = Path.GetFileName(modDir);
                // The text after the last underscore becomes the display name; for example, folder
                // "02_Templates" and file "01_Create Template" give the title "Templates - Create
                // Template". With no underscore, LastIndexOf returns -1, so the whole name is
                // kept.
                string modName = dirName.Substring(dirName.LastIndexOf('_') + 1).Trim();

                var modFiles = Directory.EnumerateFiles(modDir, "*.mp4").Select(v => Path.GetFileNameWithoutExtension(v));
                foreach (string fileName in modFiles)
                {
                    videos.Add(new TutorialVideo
                    {
                        title = modName + " - " + fileName.Substring(fileName.LastIndexOf('_') + 1).Trim(),
                        poster = $"/Content/videos/tutorials/{dirName}/{fileName}.jpg",
                        source = $"/Content/videos/tutorials/{dirName}/{fileName}.mp4"
                    });
                }
            }

            return videos;
        }


        public JsonResult CheckCurrentConfigValid()
        {
            // A null message means the current configuration is valid; any other value is sent
            // back to the client as the reason it is not.
            string message = this._configRepository.GetCurrentConfigInvalidMessage();

            if(message == null)
            {
                return Json(new { Valid = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(new { Valid = false, Message = message }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
