/*
 * Provides the admin-only landing page of the Config area, plus a heartbeat endpoint without an
 * authorization attribute that returns the server's current UTC time.
 */
using System;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.Cookies;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.IdentityModels;
using System.Web.Mvc;
using CALLAREL.Web.Controllers;
using System.ServiceModel;
using System.ServiceModel.Description;
using CALLAREL.NetCdf.Repositories;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.CFEModel.Models;
using Microsoft.AspNet.Identity.Owin;
using System.Timers;
using CALLAREL.Parsing;
using System.Data.Entity;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    public class HomeController : Controller
    {
        [AuthorizeAdminOnly]
        public ActionResult Index()
        {
            return View();
        }

        public JsonResult Heartbeat()
        {
            // The "u" format gives a sortable UTC string ending in Z. AllowGet is needed because
            // MVC refuses to return JSON to GET requests otherwise.
            return Json(DateTime.UtcNow.ToString("u"), JsonRequestBehavior.AllowGet);           
        }
    }
}
