/*
 * Admin controller for configuring outbound message streams. It serves the views and a date-format
 * selector partial, and it previews a custom date/time pattern against the current UTC time. It
 * also feeds Kendo grids with custom message templates, the control characters those messages may
 * use, and UDP broadcast messages from the data dissemination repository.
 */
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using System;
using System.Linq;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.DataDissemination.Controllers
{
    public class MessagingController : Web.Controllers.AdminBaseController
    {
        #region Class Properties

        private IEditableTemplateRepository _templateRepo;
        private IDataDisseminationRepository _ddRepo;

        #endregion

        #region Constructors

        public MessagingController(IEditableTemplateRepository templateRepo, IDataDisseminationRepository ddRepo) : base()
        {
            _templateRepo = templateRepo;
            _ddRepo = ddRepo;
        }

        #endregion

        #region Class Functions

        // GET: DataDissemination/Messaging
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult UDP()
        {
            return View();
        }

        [HttpGet]
        public JsonResult GetCustomDateTimeFormatExample(string pattern)
        {
            try
            {
                var success = true;
                var now = DateTime.UtcNow;

                // DateTime.ToString throws FormatException for a malformed pattern, and the empty
                // catch falls through to the Invalid Pattern reply. A null or empty pattern yields
                // the general date/time format instead of an error.
                return Json(new { success = success, message = now.ToString(pattern)}, JsonRequestBehavior.AllowGet);
            }
            catch { }

            return Json(new { success = false, message = "- Invalid Pattern -"}, JsonRequestBehavior.AllowGet);
        }

        public PartialViewResult GetDateTimePartial(string pattern)
        {
            return PartialView("~/Areas/DataDissemination/Views/Shared/EditorTemplates/_dateFormatSelector.cshtml", pattern);
        }

        /// <summary>
        /// Renders the same date-format selector as GetDateTimePartial, but with no model.
        /// </summary>
        public PartialViewResult GetSerialPartial()
        {
            return base.PartialView("~/Areas/DataDissemination/Views/Shared/EditorTemplates/_dateFormatSelector.cshtml");
        }

        #region KENDO Related Functions

        public ActionResult OutboundDataStreamModel_Read([DataSourceRequest] DataSourceRequest request)
        {
            // Each template is cast to IJsonTemplate and its view model to CustomMessageViewModel.
            // A failed cast gives null, and reading OutputInfo then throws. The first ToList runs
            // the query, so the second Select builds the grid rows in memory, including the port,
            // the output mode text and the template XML.
            var list = _templateRepo.GetCurrentTemplatesOfTypeId((int)EditableTemplateTypeModel.EnumType.CustomMessage)
                .Select(curCustomMsgTpl => new
                {
                    template = curCustomMsgTpl,
                    outputInfo = ((curCustomMsgTpl as IJsonTemplate)
                        .GetViewModel() as CustomMessageViewModel).OutputInfo
                })
                .ToList()
                .Select(curCMtpl => new OutboundDataStreamModel
                {
                    DisplayName = curCMtpl.template.Name,
                    Port = curCMtpl.outputInfo.Port,
                    OutputMode = curCMtpl.outputInfo.ToString(),
                    TemplateID = curCMtpl.template.Id,
                    XmlTemplate = curCMtpl.template.GetXml().ToString()
                })
                .ToList();

            // Built without AllowGet, so these grid reads must come in as POST requests.
            return Json(list.ToDataSourceResult(request));
        }

        public ActionResult ControlCharacters_Read([DataSourceRequest] DataSourceRequest request)
        {
            return Json(CustomMessageViewModel.ControlCharCustomMessageComponent.GetControlCharacterOptions().ToDataSourceResult(request));
        }

        public ActionResult ACQUDPBroadcastModel_Read([DataSourceRequest] DataSourceRequest request)
        {
            // UdpBroadcastPortNo.Value throws for a message with no port, and every row gets
            // DateTime.MinValue as its Timestamp.
            var list = _ddRepo.GetUDPBroadcastMessages()
                .Select(curUDPMsg => new ACQUDPBroadcastModel
                {
                    DisplayName = curUDPMsg.DisplayName,
                    MessageID = curUDPMsg.ID,
                    Port = curUDPMsg.UdpBroadcastPortNo.Value,
                    Timestamp = DateTime.MinValue
                })
                .ToList();

            return Json(list.ToDataSourceResult(request));
        }

        #endregion

        #endregion
    }
}
