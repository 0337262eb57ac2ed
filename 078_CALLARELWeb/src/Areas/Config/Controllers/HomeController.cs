using System;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.OwinExtensions;
using Microsoft.Owin.Security.Cookies;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFECheckerManager;
using CALLAREL.CFEModel.Models.Checking;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Checkers.Repositories;
using CALLAREL.Events.WCF;
using CALLAREL.IdentityModels;
using CALLAREL.SignalR.Hubs;
using System.Web.Mvc;
using CALLAREL.Web.Controllers;
using CALLAREL.Cleanup;
using CALLAREL.WCF.EndPoint.FileStreaming;
using CALLAREL.WCF.EndPoint;
using CALLAREL.WCF.EndPoint.Models;
using System.ServiceModel;
using System.ServiceModel.Description;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.Config.Interfaces;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.QAQCRepository;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.QAQCModel.QCCheckModels;
using CALLAREL.CFEModel.Models;
using Microsoft.AspNet.Identity.Owin;
using CALLAREL.Web.MessageHubs;
using System.Timers;
using CALLAREL.Web.Updater;
using CALLAREL.Parsing;
using CALLAREL.WCF.Exceptions;
using CALLAREL.SystemConfigModel;
using System.Data.Entity;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Only Index carries the admin attribute. Heartbeat has none on this controller.
        /// </summary>
        [AuthorizeAdminOnly]
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Returns the server's UTC time in the "u" pattern, yyyy-MM-dd HH:mm:ssZ. AllowGet lets it
        /// be polled with plain GET requests.
        /// </summary>
        public JsonResult Heartbeat()
        {
            return Json(DateTime.UtcNow.ToString("u"), JsonRequestBehavior.AllowGet);           
        }
    }
}
