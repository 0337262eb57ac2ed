/*
 * Serves the QAQC editing area of an MVC site: a page and partial views for quality definitions,
 * plus JSON endpoints that feed Kendo grids and drop-downs. Lookup data comes from three places: a
 * ReferenceRepository built fresh in each call for functions, severities, input categories, alert
 * types, parameters and units; the device configuration repository for sensor-interface messages,
 * data fields and physical devices; and the QAQC definition repository, whose definitions also act
 * as message and field sources for parameters in input category 5. Private Get* helpers turn these
 * into view models that the actions filter, sort, relabel and serialize. Create, update and delete
 * calls on definitions go straight to the QAQC repository. A separate post, SavedQaqcDefinition,
 * tells the QAQC service through a WCF client that definitions were saved.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.Exceptions;
using CALLAREL.QAQC.WCF;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.Web.Areas.CFE.Models;
using CALLAREL.Web.Areas.QAQC.Models;

namespace CALLAREL.Web.Areas.QAQC.Controllers
{
    /// <summary>
    /// Every action in this controller sits behind this authorization attribute and the claim it
    /// names, so no endpoint here opts out of it.
    /// </summary>
    [AuthorizeAdminOnly("http://schemas.renvaria.dalmelia.gov/identity/claims/qaqcEditor")]
    public class HomeController : Controller
    {
        #region Private Members

        /// <summary>
        /// Supplies CurrentDeviceConfiguration, which is read again on every call that needs
        /// messages, data fields, physical devices or the ship ID, so each request sees whatever
        /// configuration is current at that moment.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configRepository;
        /// <summary>
        /// Owns the quality definitions: it loads them, creates, updates and deletes them,
        /// validates their config references and resolves units for a data field.
        /// </summary>
        private readonly IQAQCDefinitionRepository _qaqcRepository;
        /// <summary>
        /// Made in the constructor and released in Dispose; its connection is started on a
        /// background task, so it may not be connected yet when an action runs.
        /// </summary>
        private ConfigProvider _configProvider;
        /// <summary>
        /// Static, so one logger is shared by every controller instance.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// MVC builds a new controller for each request, so each request creates its own config
        /// provider and starts its own connection attempt.
        /// </summary>
        public HomeController(IQAQCDefinitionRepository qaqcRepository, IDeviceConfigurationRepository configRepository)
        {
            // Both repositories come from the caller, and this controller only reads from them or
            // forwards work to them.
            _qaqcRepository = qaqcRepository;
            _configRepository = configRepository;
            // The hub address is read from the ConfigHubBaseUrl app setting each time the
            // controller is built.
            _configProvider = new ConfigProvider("Web.QAQC.HomeController", ConfigurationManager.AppSettings["ConfigHubBaseUrl"],
                "ConfigHub");
            // The hub connection runs on a background task so that building the controller never
            // waits for the config hub. Only CALLARELHubConnectionException is caught and logged. Any
            // other exception stays inside the unobserved task. The finally block always logs
            // whether the provider ended up connected.
            Task.Run(async () =>
            {
                try
                {
                    await _configProvider.Connect();
                }
                catch (CALLARELHubConnectionException ex)
                {
                    _logger.Error(ex);
                }
                finally
                {
                    // An empty string yields "is connected", and "NOT " yields "is NOT connected",
                    // which keeps a single log message for both outcomes.
                    var connectedText = _configProvider.IsConnected() ? "" : "NOT ";
                    _logger.Info($"QAQC HomeController is {connectedText}connected to ConfigProvider after calling Connect");
                }
            });
        }

        #endregion Constructor

        /// <summary>
        /// Disposes the config provider only on the managed path; the null-conditional call covers
        /// a provider that was never set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _configProvider?.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Private Methods

        /// <summary>
        /// Returns a list of quality severities from the Reference model.
        /// </summary>
        /// <returns></returns>
        private List<RefModel> GetQualitySeverties()
        {
            // Severities are taken from the Reference model's QualitySeverities dictionary, and
            // its values are returned in the dictionary's own order.
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<RefModel> qualitySeverities = new List<RefModel>();
            foreach (var item in refModel.QualitySeverities)
            {
                qualitySeverities.Add(item.Value);
            }
            return qualitySeverities;
        }

        /// <summary>
        /// Returns a list of quality functions from the Reference model
        /// </summary>
        /// <returns></returns>
        private List<QualityFunctionModel> GetQualityFunctions()
        {
            // Same pattern as the severities: each value of the Reference model's QualityFunctions
            // dictionary becomes one list entry, with no filter or sort.
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualityFunctionModel> qualityFunctions = new List<QualityFunctionModel>();
            foreach (var item in refModel.QualityFunctions)
            {
                qualityFunctions.Add(item.Value);
            }
            return qualityFunctions;
        }

        /// <summary>
        /// Return Message Query Parameter definitions
        /// </summary>
        /// <param name="request"></param>
        /// <param name="functionId"></param>
        /// <returns></returns>
        public JsonResult GetMessageFields([DataSourceRequest] DataSourceRequest request, Guid baseMessageId, int functionId)
        {
            // Returns the parameter definitions of one quality function as a Kendo data source
            // result; baseMessageId does not affect the result.
            int thefunction = functionId;
            List<QualityFunctionParameterModel> qualityFunctionParameters = new List<QualityFunctionParameterModel>();
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            // Keeps the parameters whose QualityFunction, cast to RefModel, has the requested ID.
            // ToDictionary keys each pair by its own model, so Values hands back the original
            // pairs, and item.Value is read below.
            var qpms = refModel.QualityFunctionParameters
                .Where(p => ((RefModel)p.Value.QualityFunction).ID.Equals(thefunction))
                .OrderBy(o => o.Value.ParameterPosition)
                .ToDictionary(x => x.Value)
                .Values.ToList();

            foreach (var item in qpms)
            {
                QualityFunctionParameterModel qualityParameterModel = new QualityFunctionParameterModel()
                {
                    ParameterName = item.Value.Name,
                    ParameterDisplayName = item.Value.ParameterDisplayName,
                    ParameterPosition = item.Value.ParameterPosition

                };
                qualityFunctionParameters.Add(qualityParameterModel);
            }

            // The explicit OrderBy fixes the order by ParameterPosition before Kendo applies the
            // request's paging and sorting; for example, positions 2, 0, 1 go out as 0, 1, 2.
            return Json(qualityFunctionParameters.OrderBy(c => c.ParameterPosition).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Return Quality Query Parameter definitions
        /// </summary>
        /// <param name="request"></param>
        /// <param name="functionId"></param>
        /// <returns></returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetQualityParameters([DataSourceRequest] DataSourceRequest request, int functionId)
        {
            // Builds the same result as GetMessageFields, but this action accepts only POST
            // requests.
            int thefunction = functionId;
            List<QualityFunctionParameterModel> qualityFunctionParameters = new List<QualityFunctionParameterModel>();
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            // Filters on the function ID through the RefModel cast and orders by position, then
            // maps each match to a new QualityFunctionParameterModel that holds only its name,
            // display name and position.
            var qpms = refModel.QualityFunctionParameters
                .Where(p => ((RefModel)p.Value.QualityFunction).ID.Equals(thefunction))
                .OrderBy(o => o.Value.ParameterPosition)
                .ToDictionary(x => x.Value)
                .Values.ToList();

            foreach (var item in qpms)
            {
                QualityFunctionParameterModel qualityParameterModel = new QualityFunctionParameterModel()
                {
                    ParameterName = item.Value.Name,
                    ParameterDisplayName = item.Value.ParameterDisplayName,
                    ParameterPosition = item.Value.ParameterPosition

                };
                qualityFunctionParameters.Add(qualityParameterModel);
            }

            // The list is sorted once more by position, so Kendo receives the rows in parameter
            // order.
            return Json(qualityFunctionParameters.OrderBy(c => c.ParameterPosition).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists the physical devices from GetTimeServerPhysicalDevices, sorted by display name, as
        /// id/name pairs for a drop-down. None of the arguments changes the result, and when there
        /// are no devices the list is empty, with no "Select..." placeholder.
        /// </summary>
        public JsonResult GetParameterDevices(int functionId, int inputCategoryTypeId, Guid qualityDefinitionId)
        {
            var physicalDevices = GetTimeServerPhysicalDevices().OrderBy(o => o.DisplayName);
            List<ParameterBase> parameterDevices = new List<ParameterBase>();

            foreach (var item in physicalDevices)
            {
                ParameterBase parameterBase = new ParameterBase()
                {
                    ParameterBaseDisplayName = item.DisplayName,
                    ParameterBaseId = item.Id
                };
                parameterDevices.Add(parameterBase);
            }

            return Json(parameterDevices, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists message sources for a parameter drop-down, and inputCategoryTypeId selects the
        /// source.
        /// </summary>
        public JsonResult GetParameterMessageBases(int functionId, int inputCategoryTypeId, Guid qualityDefinitionId)
        {
            var messages = GetMessageDefs().OrderBy(o => o.DisplayName);
            List<QualityDefinition>
                qualityDefs = _qaqcRepository.RequestQualityDefinitions();
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            List<ParameterBase> parameterDevices = new List<ParameterBase>();
            // For category 5 the sources are the quality definitions themselves. The one being
            // edited (qualityDefinitionId) is excluded so a definition cannot take its own output
            // as input, and so are disabled ones. Example: with definitions A (enabled), B
            // (disabled) and the current C, only A is offered.
            if (inputCategoryTypeId == 5)
            {
                var nMessages = GetQAQCMessageDefs(qualityDefs).Where(m => m.MessageDefId != qualityDefinitionId && m.IsEnabled).OrderBy(o => o.DisplayName);
                foreach (var item in nMessages)
                {
                    ParameterBase parameterBase = new ParameterBase()
                    {
                        ParameterBaseDisplayName = item.DisplayName,
                        ParameterBaseId = item.MessageDefId
                    };
                    parameterDevices.Add(parameterBase);
                }
            }
            else
            {
                // Any other category offers every configured message definition from the sensor
                // interfaces, sorted by display name; disabled messages are not filtered out here.
                foreach (var item in messages)
                {
                    ParameterBase parameterBase = new ParameterBase()
                    {
                        ParameterBaseDisplayName = item.DisplayName,
                        ParameterBaseId = item.MessageDefId
                    };
                    parameterDevices.Add(parameterBase);
                }
            }


            // An empty result is replaced by a single "Select..." entry with Guid.Empty, so the
            // drop-down always has one item to bind to.
            if (parameterDevices.Count == 0)
            {
                ParameterBase parameterBase = new ParameterBase()
                {
                    ParameterBaseDisplayName = "Select...",
                    ParameterBaseId = Guid.Empty
                };
                parameterDevices.Add(parameterBase);
            }

            return Json(parameterDevices, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Always returns a one-element list holding whatever the repository returns for the data
        /// field, null included.
        /// </summary>
        public JsonResult GetParameterUnitsBases(Guid dataFieldId)
        {
            List<ParameterUnitsBase> parameterUnits = new List<ParameterUnitsBase>();

            var item = _qaqcRepository.GetParameterUnitsBase(dataFieldId);
            parameterUnits.Add(item);

            return Json(parameterUnits, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Return a collection of field bases that are determined by the message id and input category
        /// </summary>
        /// <param name="functionId"></param>
        /// <param name="messageId"></param>
        /// <param name="inputCategoryTypeId"></param>
        /// <returns></returns>
        public JsonResult GetParameterFieldBases(int functionId, Guid messageId, int inputCategoryTypeId, Guid qualityDataFieldId)
        {

            // Lists the data fields that can feed a parameter once a message source is chosen;
            // messageId names a quality definition for category 5 and a configured message
            // otherwise.
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<ParameterBase> parameterDevices = new List<ParameterBase>();
            List<QualityDefinition> qualityDefinitions = _qaqcRepository.RequestQualityDefinitions();
            if (inputCategoryTypeId == 5)
            {
                // Takes the result data fields of the quality definition messageId, minus the
                // field being edited and any disabled field. These fields carry no units from
                // configuration, so each is given UnitsId 2 and the symbol "None".
                var fields1 = GetQAQCDataFields(messageId, qualityDefinitions).Where(q => q.Id != qualityDataFieldId && q.IsEnabled).ToList();
                foreach (var item in fields1)
                {
                    ParameterBase parameterBase = new ParameterBase()
                    {
                        ParameterBaseDisplayName = item.DisplayName,
                        ParameterBaseId = item.Id,
                        UnitsId = 2,
                        UnitsSymbol = "None"
                    };
                    parameterDevices.Add(parameterBase);
                }
            }
            else
            {
                // Matches on BaseMessageDefId, which GetDataFields sets for calculation parameters
                // of derived messages, so those fields show up under the derived message that uses
                // them.
                var fields1 = GetDataFields().Where(f => f.BaseMessageDefId == messageId).ToList();
                foreach (var item in fields1)
                {
                    ParameterBase parameterBase = new ParameterBase()
                    {
                        ParameterBaseDisplayName = item.DisplayName,
                        ParameterBaseId = item.Id,
                        UnitsId = item.UnitsId,
                        UnitsSymbol = item.UnitsSymbol
                    };
                    // Keeps only the first field for each ID: if the same data field arrives twice
                    // for this message, the later copy is skipped and the first one's units are
                    // kept.
                    if (parameterDevices.All(q => q.ParameterBaseId != parameterBase.ParameterBaseId))
                    {
                        parameterDevices.Add(parameterBase);
                    }

                }
            }

            // As with the message list, an empty result becomes a single "Select..." entry with
            // Guid.Empty.
            if (parameterDevices.Count == 0)
            {
                ParameterBase parameterBase = new ParameterBase()
                {
                    ParameterBaseDisplayName = "Select...",
                    ParameterBaseId = Guid.Empty
                };
                parameterDevices.Add(parameterBase);
            }

            return Json(parameterDevices, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Unlike the private GetQualitySeverties, this maps each reference severity to a
        /// QualitySeverity with only its ID and Name, for JSON.
        /// </summary>
        public JsonResult GetQualitySeverities()
        {
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualitySeverity> qualitySeverities = new List<QualitySeverity>();

            foreach (var item in refModel.QualitySeverities.ToList())
            {
                var refItem = item.Value;
                QualitySeverity severity = new QualitySeverity()
                {
                    QualitySeverityId = refItem.ID,
                    QualitySeverityName = refItem.Name
                };
                qualitySeverities.Add(severity);
            }

            return Json(qualitySeverities, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Passes the function ID to GetQualityInputCategoryList, so the categories offered depend
        /// on the chosen function.
        /// </summary>
        public JsonResult GetQualityInputCategories(int functionId)
        {
            List<QualityInputCategory> qualityInputCategories = GetQualityInputCategoryList(functionId);
            return Json(qualityInputCategories, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Only reference keys 1, 2, 5, 6, 7 and 8 are ever offered. Function 5 narrows these to 2
        /// and 7, function 7 narrows them to 8, and any other ID, including the default 1, keeps
        /// all six. The output uses each item's own ID and Name, not its dictionary key.
        /// </summary>
        private List<QualityInputCategory> GetQualityInputCategoryList(int functionId = 1)
        {
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualityInputCategory> qualityInputCategories = new List<QualityInputCategory>();
            var allItems = refModel.QualityInputCategories
                .Where(c => (c.Key.Equals(1) || c.Key.Equals(2) || c.Key.Equals(6) || c.Key.Equals(5) || c.Key.Equals(8) ||
                             c.Key.Equals(7)));
            if (functionId == 5)
            {
                allItems = allItems.Where(c => c.Key.Equals(2) || c.Key.Equals(7));
            }
            else if (functionId == 7)
            {
                allItems = allItems.Where(c => c.Key.Equals(8));
            }
            foreach (var item in allItems)
            {
                var refItem = item.Value;
                QualityInputCategory qic = new QualityInputCategory()
                {
                    QualityInputCategoryId = refItem.ID,
                    QualityInputCategoryName = refItem.Name
                };
                qualityInputCategories.Add(qic);
            }

            return qualityInputCategories;
        }
        /// <summary>
        /// Offers only the alert types whose reference keys are 2, 3 or 4, each mapped to its ID
        /// and Name.
        /// </summary>
        private List<QualityAlertType> GetQualityAlertTypesList()
        {
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualityAlertType> qualityTypes = new List<QualityAlertType>();

            foreach (var item in refModel.QualityAlertTypes.Where(t => t.Key == 3 || t.Key == 4 || t.Key == 2).ToList())
            {
                var refItem = item.Value;
                QualityAlertType severity = new QualityAlertType()
                {
                    QualityAlertTypeId = refItem.ID,
                    QualityAlertTypeName = refItem.Name
                };
                qualityTypes.Add(severity);
            }

            return qualityTypes;
        }
        public JsonResult GetQualityAlertTypes()
        {
            List<QualityAlertType> qualityTypes = GetQualityAlertTypesList();
            return Json(qualityTypes, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns only the parameters of this function flagged IsSeverityDependent, with their
        /// category name and unit symbol filled in. Json is called without AllowGet, so MVC refuses
        /// to serve this result to a GET request.
        /// </summary>
        public JsonResult GetSeverityDependentQualityFunctionParameters(int functionId)
        {
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualityFunctionParameterModel> results = new List<QualityFunctionParameterModel>();
            // The matching objects come from the Reference model, and the loop below writes
            // QualityInputCategoryName and UnitsSymbol directly onto them before they are
            // serialized.
            var parameters = refModel.QualityFunctionParameters.Where(q => q.Value.QualityFunction.Id == functionId && q.Value.IsSeverityDependent);

            List<QualityInputCategory> inputCategories = GetQualityInputCategoryList(functionId);

            foreach (var param in parameters)
            {
                // The lookup uses the category list filtered for this function, so a parameter
                // whose category falls outside that list gets an empty name instead of null.
                param.Value.QualityInputCategoryName =
                    inputCategories.FirstOrDefault(c => c.QualityInputCategoryId == param.Value.QualityInputCategoryId)?.QualityInputCategoryName ?? String.Empty;
                // When no unit matches, FirstOrDefault yields a default pair whose Value is null,
                // so the check below leaves UnitsSymbol as it was.
                var unit = refModel.Units.FirstOrDefault(u => u.Value.ID == param.Value.UnitsId);
                if (unit.Value != null)
                {
                    param.Value.UnitsSymbol = unit.Value.Symbol;
                }

                results.Add(param.Value);
            }
            return Json(results);
        }

        /// <summary>
        /// Returns a single parameter for calculating a quality result
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public JsonResult GetQAQCCalculationParameter([DataSourceRequest] DataSourceRequest request, Guid defId)
        {
            // Builds one blank parameter row for a new calculation input. It gets a fresh ID, the
            // owning definition's ID and non-null nested objects, so grid bindings on those
            // members find an object instead of null. It starts with IsValid set to true.
            List<QualityParameter> pcs = new List<QualityParameter>();
            var newQualityParameter = new QualityParameter();
            newQualityParameter.QualityParameterId = Guid.NewGuid();
            newQualityParameter.QualityDefinitionId = defId;
            newQualityParameter.QualityInputCategory = new QualityInputCategory();
            newQualityParameter.ParameterName = "parameterID";
            newQualityParameter.ParameterDisplayName = string.Empty;
            newQualityParameter.ParameterBaseMessage = new ParameterBase();
            newQualityParameter.ParameterBaseDataField = new ParameterBase();
            newQualityParameter.ParameterBaseDevice = new ParameterBase(); //default
            newQualityParameter.ParameterUnitsBase = new ParameterUnitsBase();
            newQualityParameter.IsValid = true;
            pcs.Add(newQualityParameter);
            return Json(pcs.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Gets a list of the quality function parameters of a function
        /// </summary>
        /// <param name="functionId"></param>
        /// <returns></returns>
        public JsonResult GetQualityFunctionParameters(int functionId)
        {
            // Does the same as GetSeverityDependentQualityFunctionParameters, without the
            // IsSeverityDependent filter; it also needs a POST because AllowGet is not passed.
            ReferenceRepository referenceRepository = new ReferenceRepository(new AppSettingsRepository());
            ReferenceModel refModel = referenceRepository.Reference;
            List<QualityFunctionParameterModel> results = new List<QualityFunctionParameterModel>();
            var parameters = refModel.QualityFunctionParameters.Where(q => q.Value.QualityFunction.Id == functionId);

            List<QualityInputCategory> inputCategories = GetQualityInputCategoryList(functionId);

            foreach (var param in parameters)
            {
                // A category outside the function's filtered list gets an empty name here.
                param.Value.QualityInputCategoryName =
                    inputCategories.FirstOrDefault(c => c.QualityInputCategoryId == param.Value.QualityInputCategoryId)?.QualityInputCategoryName ?? String.Empty;
                // A missing unit gives a pair with a null Value, so the symbol is left unchanged.
                var unit = refModel.Units.FirstOrDefault(u => u.Value.ID == param.Value.UnitsId);
                if (unit.Value != null)
                {
                    param.Value.UnitsSymbol = unit.Value.Symbol;
                }

                results.Add(param.Value);
            }
            return Json(results);
        }

        #endregion Private Methods

        #region Actions

        /// <summary>
        /// Returns a alerts pane view of the selected quality definition
        /// </summary>
        /// <param name="qualityDefinition"></param>
        /// <returns></returns>
        public PartialViewResult QualityAlerts(QualityDefinition qualityDefinition)
        {
            // Renders the alerts pane for the definition that model binding built from the
            // request; nothing is loaded from the repository here.
            return PartialView("~/Areas/QAQC/Views/Home/QualityAlerts.cshtml", qualityDefinition);
        }

        /// <summary>
        /// Returns a summary pane view of the selected quality definition
        /// </summary>
        /// <param name="qualityDefinition"></param>
        /// <returns></returns>
        public PartialViewResult QualityDefinition(QualityDefinition qualityDefinition)
        {
            // The summary pane needs the function and severity lists for its drop-downs, so both
            // go into ViewData before the partial view is rendered.
            ViewData["QualityFunctionModels"] = GetQualityFunctions();
            ViewData["QualitySeverityModels"] = GetQualitySeverties();
            return PartialView("~/Areas/QAQC/Views/Home/QualityDefinition.cshtml", qualityDefinition);
        }

        /// <summary>
        /// Returns a page to edit quality definitions from the server
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            // The page reads the function and severity lists from ViewData under the same keys as
            // the QualityDefinition partial.
            ViewData["QualityFunctionModels"] = GetQualityFunctions();
            ViewData["QualitySeverityModels"] = GetQualitySeverties();

            var dataFields = GetDataFields().ToList();
            var msgDefs = GetMessageDefs().ToList();

            var qualityDefinitions = _qaqcRepository.RequestQualityDefinitions();

            // Quality definitions are treated as message definitions, and Guid.Empty below asks
            // GetQAQCDataFields for the result fields of every definition.
            var qaqcMsgDefs = GetQAQCMessageDefs(qualityDefinitions).OrderBy(o => o.DisplayName).ToList();
            var physicalDevices = GetTimeServerPhysicalDevices().OrderBy(o => o.DisplayName).ToList();
            var qualityDataFields = GetQAQCDataFields(Guid.Empty, qualityDefinitions).OrderBy(o => o.DisplayName).ToList();
            // AllIds merges configured data fields, configured messages, quality definitions and
            // their result fields into {Id, DisplayName} pairs. Union compares anonymous objects
            // by both properties, so an identical pair appears once, while one ID listed under two
            // different names appears twice.
            ViewData["AllIds"] = dataFields.Select(p => new { p.Id, p.DisplayName })
                .Union(msgDefs.Select(c => new { c.Id, c.DisplayName })
                    .Union(qaqcMsgDefs.Select(q => new { q.Id, q.DisplayName }))
                    .Union(qualityDataFields.Select(qf => new { qf.Id, qf.DisplayName })))
                .ToList();

            QaqcViewModel model = new QaqcViewModel(null);

            return View(model);
        }

        #region Definition CRUD

        /// <summary>
        /// Delete an existing <see cref="QualityDefinition">Quality Definition"</see>
        /// </summary>
        /// <param name="request"></param>
        /// <param name="qualityDefinitions"></param>
        /// <returns></returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteQualityDefinitions([DataSourceRequest] DataSourceRequest request, [Bind(Prefix = "models")] IEnumerable<QualityDefinition> qualityDefinitions)
        {
            // The grid is sent back an empty result list, so it receives no updated rows from this
            // call; the same holds for create and update.
            _qaqcRepository.DeleteQualityDefinitions(qualityDefinitions);
            var jsonResult = new List<QualityDefinition>();

            return Json(jsonResult.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Create a new <see cref="QualityDefinition">Quality Definition"</see>
        /// </summary>
        /// <param name="request"></param>
        /// <param name="qualityDefinitions"></param>
        /// <returns></returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult CreateQualityDefinitions([DataSourceRequest] DataSourceRequest request, [Bind(Prefix = "models")] IEnumerable<QualityDefinition> qualityDefinitions)
        {
            // Creation is handed entirely to the repository; the data source result that goes back
            // is always empty.
            _qaqcRepository.CreateQualityDefinitions(qualityDefinitions);
            var jsonResult = new List<QualityDefinition>();
            return Json(jsonResult.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Update an existing <see cref="QualityDefinition">Quality Definition"</see>
        /// </summary>
        /// <param name="request"></param>
        /// <param name="qualityDefinitions"></param>
        /// <returns></returns>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateQualityDefinitions([DataSourceRequest] DataSourceRequest request, [Bind(Prefix = "models")] IEnumerable<QualityDefinition> qualityDefinitions)
        {
            // Goes through UpdateOrCreateQualityDefinitions, so a posted definition that the
            // repository does not yet hold is handled by the repository's create-or-update path.
            _qaqcRepository.UpdateOrCreateQualityDefinitions(qualityDefinitions);
            var jsonResult = new List<QualityDefinition>();
            return Json(jsonResult.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets all quality definitions for a system id
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public ActionResult GetQualitySystemDefinitions([DataSourceRequest] DataSourceRequest request)
        {
            // Passing true selects definitions whose IsSystem flag is set.
            var qualityDefinitions = GetQualityDefinitions(true);
            return Json(qualityDefinitions.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets all quality definitions for a user id
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public ActionResult GetQualityUserDefinitions([DataSourceRequest] DataSourceRequest request)
        {
            // Passing false selects the definitions whose IsSystem flag is clear.
            var qualityDefinitions = GetQualityDefinitions(false);
            return Json(qualityDefinitions.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets all quality definitions
        /// </summary>
        /// <returns></returns>
        private List<QualityDefinition> GetQualityDefinitions(bool isSystem)
        {
            // Loads every quality definition, keeps those whose IsSystem equals the argument, and
            // fills in each parameter's display names from the current configuration before
            // returning them.
            var dataFields = GetDataFields().ToList();
            var msgDefs = GetMessageDefs().ToList();
            // The full list is kept because category 5 data fields are resolved against every
            // definition, not just the system or user subset being returned.
            var qualityDefinitionsMasterList = _qaqcRepository.RequestQualityDefinitions().ToList();
            var qualityDefinitions = qualityDefinitionsMasterList.Where(d => d.IsSystem == isSystem).ToList();
            // Called with the default function ID, so all six allowed categories are available for
            // naming.
            var inputCategoryList = GetQualityInputCategoryList();

            // Message names are resolved only against the definitions in the returned subset.
            var qaqcMsgDefs = GetQAQCMessageDefs(qualityDefinitions).OrderBy(o => o.DisplayName).ToList();
            var physicalDevices = GetTimeServerPhysicalDevices().OrderBy(o => o.DisplayName).ToList();
            foreach (var quality in qualityDefinitions)
            {
                foreach (QualityParameter param in quality.QualityParameters)
                {
                    // The message name is first taken from configured messages, then overwritten
                    // by a matching quality definition; when neither matches, the stored name
                    // stays as it is.
                    var mmsg = msgDefs.FirstOrDefault(m => m.Id == param.ParameterBaseMessage.ParameterBaseId);
                    string name;
                    if (mmsg != null)
                    {
                        param.ParameterBaseMessage.ParameterBaseDisplayName = param.ParameterMessageBaseName = name = mmsg.DisplayName ?? string.Empty;
                    }

                    var nmsg = qaqcMsgDefs.FirstOrDefault(m => m.Id == param.ParameterBaseMessage.ParameterBaseId);
                    if (nmsg != null)
                    {
                        param.ParameterBaseMessage.ParameterBaseDisplayName = param.ParameterMessageBaseName = name = nmsg.DisplayName ?? string.Empty;
                    }


                    // Data-field names depend on the input category: category 2 looks in
                    // configured data fields, category 5 in the result fields of the referenced
                    // definition, and category 8 in physical devices.
                    if (param.QualityInputCategory.QualityInputCategoryId == 2)
                    {
                        var df = dataFields.FirstOrDefault(m => m.Id == param.ParameterBaseDataField.ParameterBaseId);
                        if (df != null)
                        {
                            param.ParameterBaseDataField.ParameterBaseDisplayName = param.ParameterDataFieldBaseName = name = df.DisplayName ?? string.Empty;
                        }
                    }

                    if (param.QualityInputCategory.QualityInputCategoryId == 5)
                    {
                        // Searches only the result fields of the definition named by the
                        // parameter's message ID, using the full master list.
                        var nqaqc = GetQAQCDataFields(param.ParameterBaseMessage.ParameterBaseId, qualityDefinitionsMasterList);
                        var df = nqaqc.FirstOrDefault(m => m.Id == param.ParameterBaseDataField.ParameterBaseId);
                        if (df != null)
                        {
                            param.ParameterBaseDataField.ParameterBaseDisplayName = param.ParameterDataFieldBaseName = name = df.DisplayName ?? string.Empty;
                        }
                    }

                    if (param.QualityInputCategory.QualityInputCategoryId == 8)
                    {
                        // For category 8 the device is matched on ParameterBaseDataField's ID, and
                        // the name is written onto ParameterBaseDevice and
                        // ParameterDeviceBaseName.
                        var sd = physicalDevices.FirstOrDefault(m => m.Id == param.ParameterBaseDataField.ParameterBaseId);
                        if (sd != null)
                        {
                            param.ParameterBaseDevice.ParameterBaseDisplayName = param.ParameterDeviceBaseName = name = sd.DisplayName ?? string.Empty;
                        }
                    }
                    // Copies the reference name onto the parameter's category by matching on ID;
                    // if no category matches, the name stays as loaded.
                    foreach (var inputCategory in inputCategoryList)
                    {
                        if (inputCategory.QualityInputCategoryId == param.QualityInputCategory.QualityInputCategoryId)
                        {
                            param.QualityInputCategory.QualityInputCategoryName = inputCategory.QualityInputCategoryName;
                        }
                    }
                }
            }

            // Each returned definition and each of its result data fields gets an empty
            // Relationships list, so the JSON sent to the grid carries empty lists instead of
            // whatever the repository loaded.
            foreach (var quality in qualityDefinitions)
            {
                foreach (var datafield in quality.QualityResultDataFieldDefs)
                {
                    datafield.Relationships = new List<RelationshipModel>();
                }
                quality.Relationships = new List<RelationshipModel>();
            }

            return qualityDefinitions;
        }

        /// <summary>
        /// validate that a definition contains references
        /// </summary>
        /// <param name="request"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public JsonResult Validate([DataSourceRequest] DataSourceRequest request, List<QualityDefinition> data)
        {
            // Collects the IDs of definitions that fail validation, and a null or empty post
            // yields an empty list.
            List<Guid> dataids = new List<Guid>();
            if (data != null)
            {
                foreach (QualityDefinition q in data)
                {
                    // A definition that fails the reference check is added at once, and its
                    // equation is never checked, so each ID is added at most once.
                    if (!_qaqcRepository.ValidateConfigReferences(q))
                    {
                        dataids.Add(q.QualityDefinitionId);
                    }
                    // Only run this check if equation is checked.
                    else if (q.QualityFunctionId == (int)QualityFunctions.Custom && !q.ValidateEquation())
                    {
                        dataids.Add(q.QualityDefinitionId);
                    }
                }
            }

            // The ID list is wrapped as the single element of an array, so the data source result
            // holds one row, which is that list, alongside any ModelState errors.
            return Json(new[] { dataids }.ToDataSourceResult(request, ModelState), JsonRequestBehavior.AllowGet);
        }

        #endregion Definition CRUD

        public JsonResult CreateDefinition()
        {
            // The new definition is tied to the ship of the current device configuration; the
            // ViewData entries set here are not part of the JSON response.
            DeviceConfigurationModel config = _configRepository.CurrentDeviceConfiguration;
            ViewData["QualityFunctionModels"] = GetQualityFunctions();
            ViewData["QualitySeverityModels"] = GetQualitySeverties();
            var shipId = config.Ship.ID;
            // Each call makes a definition with a fresh Guid, and nothing is saved until the grid
            // posts it to CreateQualityDefinitions.
            QualityDefinition qualityDefinition = new QualityDefinition(Guid.NewGuid(), shipId);
            return Json(qualityDefinition, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Flattens the result data fields of quality definitions into view models. Guid.Empty
        /// means every definition; any other value selects only the definition with that ID, so an
        /// unknown ID gives an empty list.
        /// </summary>
        private List<DataFieldDefinitionModelViewModel> GetQAQCDataFields(Guid qualityDefId, List<QualityDefinition> qualityDefinitions)
        {
            List<QualityDefinition> qds;
            List<DataFieldDefinitionModelViewModel> returnList = new List<DataFieldDefinitionModelViewModel>();
            if (qualityDefId == Guid.Empty)
            {
                qds = qualityDefinitions;
            }
            else
            {
                qds = qualityDefinitions.Where(d => d.QualityDefinitionId == qualityDefId).ToList();
            }

            foreach (QualityDefinition q in qds)
            {
                // Null entries in the definition list are skipped instead of being dereferenced.
                if (q != null)
                {
                    foreach (var dField in q.QualityResultDataFieldDefs)
                    {
                        returnList.Add(new DataFieldDefinitionModelViewModel(dField, true));
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Collects the data fields that parameters may use, taken only from enabled message
        /// definitions of sensor interfaces in the current configuration; a null configuration
        /// gives an empty list.
        /// </summary>
        private List<DataFieldDefinitionModelViewModel> GetDataFields()
        {
            List<DataFieldDefinitionModelViewModel> returnList = new List<DataFieldDefinitionModelViewModel>();
            DeviceConfigurationModel config = _configRepository.CurrentDeviceConfiguration;
            List<SensorInterfaceModel> sis = config?.TopLevelModels.Where(m => m is SensorInterfaceModel).Cast<SensorInterfaceModel>().ToList();
            if (sis != null)
            {
                foreach (SensorInterfaceModel si in sis)
                {
                    foreach (MessageDefinitionModel msgDef in si.MessageDefinitions)
                    {
                        if (msgDef.IsEnabled)
                        {
                            // A derived message also offers the base data fields of its
                            // calculation parameters, keeping those that are eligible and whose
                            // owner is enabled, where a null IsEnabledOwner counts as enabled.
                            if (msgDef is DerivedMessageDefModel dMsg)
                            {
                                var calcMsgs = dMsg.CalculationParameters
                                    .Where(c => c.ParameterBaseDataFieldDef.IsEligibleBaseDataField &&
                                                (c.ParameterBaseDataFieldDef.IsEnabledOwner ?? true))
                                    .Select(p => p.ParameterBaseDataFieldDef)
                                        .Select(param => new DataFieldDefinitionModelViewModel(param, true)).ToList();
                                foreach (var dataField in calcMsgs)
                                {
                                    // Each one is stamped with the derived message's ID, so a
                                    // lookup by BaseMessageDefId finds it under the message that
                                    // uses it.
                                    dataField.BaseMessageDefId = msgDef.ID;
                                }
                                returnList.AddRange(calcMsgs);
                            }

                            // The message's own fields are added only when IsEligibleBaseDataField
                            // is true.
                            returnList.AddRange(msgDef.DataFieldDefinitions
                                .Where(dfDef => dfDef.IsEligibleBaseDataField)
                                    .Select(param => new DataFieldDefinitionModelViewModel(param, true)));
                        }
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Returns message definitions from QAQC Caculations
        /// </summary>
        /// <returns></returns>
        private List<MessageDefinitionModelViewModel> GetQAQCMessageDefs(List<QualityDefinition> qualityDefs)
        {
            var theClasses = new List<MessageDefinitionModelViewModel>();
            // The foreach casts each quality definition to MessageDefinitionModel, so definitions
            // are listed and looked up in the same way as configured messages.
            foreach (MessageDefinitionModel c in qualityDefs)
            {
                theClasses.Add(new MessageDefinitionModelViewModel(c));
            }
            return theClasses;
        }

        /// <summary>
        /// Picks the physical devices from the current configuration whose selected type is a
        /// PhysicalDeviceTypeModel with ID 23. A type of any other model becomes null through the
        /// as cast and is skipped, and a null configuration gives an empty list.
        /// </summary>
        private List<PhysicalDevicelViewModel> GetTimeServerPhysicalDevices()
        {
            var theClasses = new List<PhysicalDevicelViewModel>();

            DeviceConfigurationModel config = _configRepository.CurrentDeviceConfiguration;
            var sis = config?.TopLevelModels.Where(m => m is PhysicalDeviceModel).Cast<PhysicalDeviceModel>().ToList();
            if (sis != null)
            {
                foreach (PhysicalDeviceModel si in sis)
                {
                    var typeId = si.Type.SelectedRefModel;
                    PhysicalDeviceTypeModel deviceTypeModel = typeId as PhysicalDeviceTypeModel;
                    if (deviceTypeModel?.ID == 23)
                    {
                        theClasses.Add(new PhysicalDevicelViewModel(si));
                    }
                }
            }

            return theClasses;
        }

        /// <summary>
        /// Lists every message definition of every sensor interface, including disabled ones,
        /// unlike GetDataFields, which reads only enabled messages.
        /// </summary>
        private List<MessageDefinitionModelViewModel> GetMessageDefs()
        {
            var theClasses = new List<MessageDefinitionModelViewModel>();

            DeviceConfigurationModel config = _configRepository.CurrentDeviceConfiguration;
            var sis = config?.TopLevelModels.Where(m => m is SensorInterfaceModel).Cast<SensorInterfaceModel>().ToList();
            if (sis != null)
            {
                foreach (SensorInterfaceModel si in sis)
                {
                    foreach (MessageDefinitionModel c in si.MessageDefinitions)
                    {
                        theClasses.Add(new MessageDefinitionModelViewModel(c));
                    }
                }
            }
            return theClasses;
        }


        [HttpPost]
        public JsonResult SavedQaqcDefinition()
        {
            // The WCF client is closed on success and aborted on failure before the using block
            // disposes it, because closing a faulted channel throws again.
            using (var qaqcService = new QAQCCommandClient())
            {
                try
                {
                    // A false reply from the service is only logged: the channel is still closed
                    // and the action still returns normally.
                    if (!qaqcService.UpdateQaqcDefinitionsSaved())
                    {
                        _logger.Error("Error within QAQC Service reinitializing updated definitions.");
                    }

                    qaqcService.Close();
                }
                catch (Exception e)
                {
                    // The error is logged and rethrown after the abort, so the caller sees the
                    // request fail.
                    qaqcService.Abort();
                    _logger.Error(e, "Error notifying QAQC of configuration publish.");
                    throw;
                }
            }
            return Json(JsonRequestBehavior.AllowGet);
        }

        #endregion Actions
    }
}
