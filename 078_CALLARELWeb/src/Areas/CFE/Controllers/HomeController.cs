using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Newtonsoft.Json;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CustomAttributes;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.Exceptions;
using CALLAREL.AutoDetectModel;
using CALLAREL.IdentityModels;
using CALLAREL.Parsing;
using CALLAREL.TemplateRepositories;
using CALLAREL.Validation;
using CALLAREL.Web.Areas.CFE.Infrastructure;
using CALLAREL.CFEViewModels;

using CALLAREL.NewConfiguration;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    [AuthorizeAdminOnly]
    public class HomeController : Controller
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IWorkingConfigurationRepository _configRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly ICallarelUserStore _userStore;
        private readonly IDetectedMessageRepository _detectedMessageRepository;
        private NavHierarchyViewModel _navHierarchy;
        private IEditableTemplateRepository _templateRepository;
        private IReferenceDataSources _refDataSources;
        private ConfigProvider _configProvider;
        private DataProvider _dataProvider;
        private IObservationParser _parser;

        public HomeController(IWorkingConfigurationRepository configRepository,
            IEditableTemplateRepository template, IAppSettingsRepository appSettingsRepository,
            IReferenceDataSources refDataSources, DataManagerModel.IDataManager dataManager,
            IObservationParser parser, ICallarelUserStore userStore, IDetectedMessageRepository detectedMessageRepository)
        {
            _configRepository = configRepository;
            _templateRepository = template;
            _appSettingsRepository = appSettingsRepository;
            _refDataSources = refDataSources;
            _configProvider = new ConfigProvider("Web.CFE.HomeController", ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "ConfigHub");
            _dataProvider = new DataProvider(dataManager, refDataSources, "Web.CFE.HomeController", ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "DataHub");
            _parser = parser;
            _userStore = userStore;
            _detectedMessageRepository = detectedMessageRepository;
        }

        public ViewResult Index(Guid? id)
        {
            if (id != null)
            {
                _configRepository.SelectedNode = (Guid) id;
            }

            return View(NavHierarchy);
        }

        #region Navigation Hierarchy and Associated Actions

        /// <summary>
        /// Builds the Navigation Hierarchy from the Working Configuration if it does not exist yet, or
        /// returns the existing Navigations Hierarchy if it does.
        /// </summary>
        /// <returns>Returns a Navigation Hierarchy View Model</returns>
        private NavHierarchyViewModel NavHierarchy
        {
            // The hierarchy is built lazily once per controller instance. Because MVC creates a
            // controller per request, it is rebuilt on every request. LoadConfigurationRelease
            // replaces it directly after inflating a release.
            get { return _navHierarchy ?? (_navHierarchy = getNavHierarchy()); }
        }

        /// <summary>
        /// Retrieves the NavNode View Models as List<> to populate the UI for the Navigation Hierarchy TreeView
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Result as JSON</returns>
        public JsonResult NavHierarchy_Read([DataSourceRequest] DataSourceRequest request)
        {
            try
            {
                // Only the four top-level category roots are returned. Their descendants reach the
                // client through each node's Children.
                IEnumerable<NavNodeViewModel> nodes = NavHierarchy.NavNodeViewModels.Values.Where(n =>
                    n.CatNodeType == NavCatNodeType.PhysicalDeviceCategory ||
                    n.CatNodeType == NavCatNodeType.SensorInterfaceCategory ||
                    n.CatNodeType == NavCatNodeType.CalculatedCategory ||
                    n.CatNodeType == NavCatNodeType.SamosCalculatedCategory);

                return Json(nodes.OrderBy(n => n.DisplayOrder), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading nodes for the Navigation Hierarchy (NavHierarchy_Read).");

                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Saves/commits the CFE Working Configuration held in memory to the database
        /// </summary>
        /// <returns>Returns the configuration status as JSON</returns>
        public JsonResult SaveConfiguration()
        {
            bool changesMade = false;
            bool success = true;
            try
            {
                changesMade = _configRepository.SaveWorkingConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error saving the in-memory Working Configuration to the database.");
                success = false;
                var error = "An error was encountered saving the configuration:  " + ex.Message;

                var configurationStatus = _configRepository.GetConfigStatus();

                return
                    Json(
                        new
                            {
                                configurationStatus,
                                changesMade,
                                success,
                                errorMessage = error
                            }, JsonRequestBehavior.AllowGet);
            }

            var status = _configRepository.GetConfigStatus();
            return
                Json(
                    new
                        {
                            configurationStatus = status,
                            changesMade,
                            success
                        }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult ReloadWorkingConfigFromDB()
        {
            try
            {
                // The selection and the expanded nodes are reset before reloading. This keeps them
                // from pointing at nodes that may no longer exist.
                _configRepository.SelectedNode = Guid.Empty;
                _configRepository.ExpandedNodes.Clear();
                _configRepository.ReloadWorkingConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered rolling back the Working Configuration to the last saved state.");

                var error = "An error was encountered rolling back the configuration:  " + ex.Message;

                var configurationStatus = _configRepository.GetConfigStatus();

                return
                    Json(new { configurationStatus, success = false, errorMessage = error },
                        JsonRequestBehavior.AllowGet);
            }
            var status = _configRepository.GetConfigStatus();
            return
                Json(
                  new
                        {
                            configurationStatus = status,
                            success = true
                        }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult ReloadWorkingConfigAfterFsdbPull()
        {
            // On success the status is reported as Unchanged without asking the repository. Only
            // the error path queries the real status.
            var configurationStatus = ConfigurationStatus.Unchanged;
            try
            {
                _configRepository.SelectedNode = Guid.Empty;
                _configRepository.ExpandedNodes.Clear();
                _configRepository.ReloadWorkingConfigAfterFsdbPull();

            }
            catch (Exception ex)
            {
                var error = "Error encountered loading the working configuration from the database.";
                _logger.Error(ex, error);

                configurationStatus = _configRepository.GetConfigStatus();

                return
                    Json(new { configurationStatus, success = false, errorMessage = error },
                        JsonRequestBehavior.AllowGet);
            }
            return
                Json(
                  new
                        {
                            configurationStatus,
                            success = true
                        }, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Validate the current working configuration and return a list of validation errors if there are any
        /// </summary>
        /// <returns></returns>
        public JsonResult ValidateConfiguration()
        {
            var validationErrors = new List<ConfigValidationError>();

            try
            {
                var userId = User.Identity.GetUserIdAsGuid();
                var userWarningSetting = _userStore.GetUserSetting(userId, "HideCfeValWarnings");

                var userHiddenVal = new List<HideValidationWarningModel>();
                if (userWarningSetting != null)
                {
                    userHiddenVal = JsonConvert.DeserializeObject<HideValidationWarningModel[]>(userWarningSetting).ToList();

                    var utcNow = DateTime.UtcNow;
                    var updateUserSetting = false;
                    // The loop walks backwards so that RemoveAt does not skip entries. Expired
                    // hides are dropped, and the setting is written back only if something was
                    // removed.
                    for (var i = userHiddenVal.Count - 1; i >= 0; i--)
                    {
                        if (userHiddenVal[i].HideUntil < utcNow)
                        {
                            userHiddenVal.RemoveAt(i);
                            updateUserSetting = true;
                        }
                    }

                    if (updateUserSetting)
                    {
                        saveHideWarningUserSetting(userId, userHiddenVal.ToArray());
                    }
                }

                // Levels are ordered first. Within a level, "Configuration" is replaced by "AAAAA"
                // as the sort key so that device-wide items sort ahead of named components.
                var warnings = _configRepository.ValidateWorkingConfiguration()
                    .OrderBy(e => e.Level)
                    .ThenBy(e => e.ComponentName == "Configuration" ? "AAAAA" : e.ComponentName).ToList(); //This will make sure that the "Configuration" errors always come first (which are device-wide) in between the red-level (error) and yellow-level (warning) items

                //1) all errors get added, no issue there
                //2) if this specific validation message is not in the list of hidden validators, then it gets added to the list
                foreach (var valError in warnings.ToList())
                {
                    if (valError.Level == ErrorLevel.Warning)
                    {
                        if (userHiddenVal.FirstOrDefault(h => h.ConfigModelID == valError.ConfigModelID && h.PropertyName == valError.PropertyName && h.ValidationMessage == valError.ErrorMessage) == null)
                        {
                            validationErrors.Add(valError);
                        }
                    }
                    else
                    {
                        validationErrors.Add(valError);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error validating the in-memory Working Configuration.");
                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { validationErrors, success = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves and publishes the Working Configuration as a new release
        /// </summary>
        /// <param name="releaseDesc">Description of the release</param>
        public async Task<JsonResult> PublishConfiguration(string releaseDesc)
        {
            var changesMade = false;
            var success = true;

            _logger.Info("Publishing new device configuration with description \"" + releaseDesc + "\".");

            try
            {
                // Publishing always saves first. If the saved status is Unchanged, nothing is
                // published and changesMade stays false.
                _configRepository.SaveWorkingConfiguration();

                var configStatus = _configRepository.GetConfigStatus();
                if (configStatus == ConfigurationStatus.Unchanged)
                {
                    _logger.Info("There were no changes to the configuration since the last Publish -- no new Publish performed.");

                    return Json(new { configurationStatus = configStatus, changesMade, success },
                    JsonRequestBehavior.AllowGet);
                }

                _configRepository.PublishWorkingConfiguration(releaseDesc, User);
                changesMade = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error publishing the Working Configuration.");
                success = false;
                var error = "An error was encountered publishing the configuration:  " + ex.Message;

                var configurationStatus = _configRepository.GetConfigStatus();

                return
                    Json(
                        new
                            {
                                configurationStatus,
                                changesMade,
                                success,
                                errorMessage = error
                            }, JsonRequestBehavior.AllowGet);
            }
            try
            {
                // Each ContinueWith logs its own faults and then completes normally. As a result a
                // failed notification or sync does not reach the catch below, and the reply still
                // reports success.
                await notifyPublish().ContinueWith((task) =>
                                                      {
                                                          if (task.IsFaulted)
                                                          {
                                                              _logger.Error(task.Exception.GetBaseException(), "There was an error in notifyPublish.");
                                                          }
                                                      });
                await startFsdbSync().ContinueWith((task) =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Error(task.Exception.GetBaseException(), "There was an error in startFsdbSync.");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Configuration publish successfully, but there was an error sending notifications.");
                success = false;
                var error = "Configuration publish successfully, but there was an error sending notifications:  " + ex.Message;

                var configurationStatus = _configRepository.GetConfigStatus();

                return
                    Json(
                        new
                        {
                            configurationStatus,
                            changesMade,
                            success,
                            errorMessage = error
                        }, JsonRequestBehavior.AllowGet);
            }

            //Return the status
            var status = _configRepository.GetConfigStatus();
            return
                Json(new { configurationStatus = status, changesMade, success },
                    JsonRequestBehavior.AllowGet);
        }

        private async Task notifyPublish()
        {
            await new NotifyNewConfiguration(_configRepository, _templateRepository, _configProvider, _dataProvider).NotifyPublish();

            // The parser is told about the change only after NotifyPublish finishes without
            // throwing.
            _parser.ConfigurationChanged();
        }

        /// <summary>
        /// Save the position of a single node after a UI drag-and-drop
        /// </summary>
        /// <param name="draggedNodeID">The ID of the node that was dragged</param>
        /// <param name="parentNodeID">The ID of the new parent node of the node that was dragged</param>
        /// <param name="destNodeID">The ID of the node that was dropped on for the drag and drop operation</param>
        /// <param name="dropPosition">A string indicating whether the node was dropped before, after, or over the node indicated by destNodeID</param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult SaveNodePosition(Guid draggedNodeID, Guid parentNodeID, Guid destNodeID, string dropPosition)
        {
            try
            {
                NavHierarchyViewModel navHierarchy = NavHierarchy;

                //Check for drag-and-drop to/from Category or Subcategory and disallow (should've been disallowed in UI).
                if (navHierarchy.NavCatNodeReference.Any(c => c.NodeId == draggedNodeID) ||
                    navHierarchy.NavCatNodeReference.Any(c => c.NodeId == destNodeID))
                {
                    _logger.Warn("A drag-an-drop was performed on a Category or Sub-Category node.  No action (should have been disallowed in UI).");
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                //Get the View Models for the dragged node, the new parent node, and the old parent node
                NavNodeViewModel draggedNode = navHierarchy.NavNodeViewModels[draggedNodeID];
                NavNodeViewModel newParentNode = navHierarchy.NavNodeViewModels[parentNodeID];
                // The old parent is found by searching every node for a Display relationship to
                // the dragged node. Installation relationships are not counted.
                NavNodeViewModel oldParentNode = navHierarchy.NavNodeViewModels.Values.FirstOrDefault(n => n.ChildNodes.Any(r => r.ChildNodeID == draggedNodeID && r.Type == NodeChildRelationshipType.Owner));

                if (newParentNode == null || oldParentNode == null)
                {
                    _logger.Warn("A parent node was not found after node drag-and-drop operation.  DraggedNodeID: {0}, ParentNodeID: {1}, DestinationNodeID {2}, DropPosition: {3}.", draggedNodeID, parentNodeID, destNodeID, dropPosition);

                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                // An Interface can only be dropped on a parent that has no display children. If
                // the parent already has any, the move is ignored.
                if (draggedNode.ConfigModelType == ConcreteType.Interface)
                {
                    if (newParentNode.ChildNodes.Count(r => r.Type == NodeChildRelationshipType.Owner) > 0)
                    {
                        return Json(new { }, JsonRequestBehavior.AllowGet);
                    }
                }

                //Forbid creating a mix of categories and Config Models at the same level in the tree; if you drag-and-drop from Config Model to category,
                //or cateogry to Config Model, return without moving
                if (newParentNode.IsConfigModelNode && !oldParentNode.IsConfigModelNode || !newParentNode.IsConfigModelNode && oldParentNode.IsConfigModelNode)
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                //Determine if the parent is the same
                bool parentsAreSame = oldParentNode.NodeId == newParentNode.NodeId;

                //Get the old display order
                int oldDisplayOrder = oldParentNode.ChildNodes.FirstOrDefault(r => r.ChildNodeID == draggedNodeID && r.Type == NodeChildRelationshipType.Owner).DisplayOrder;

                //Determine the new display order target (either set to be "BEFORE" or "AFTER" this child based on the position of the 
                //target child within the parent).
                int tempNewDisplayOrder = 0;

                if (dropPosition.ToLower() == "over")
                {
                    // Dropping "over" a node appends the dragged node as the last child of the new
                    // parent.
                    if (newParentNode.ChildNodes.Count == 0)//there are no other children in the new parent, so just set the new display order to 1
                    {
                        tempNewDisplayOrder = 1;
                    }
                    else if (parentsAreSame)
                    {
                        // Within the same parent the dragged node already counts among the
                        // children, so the last slot equals the count. Under a new parent it is
                        // count + 1.
                        tempNewDisplayOrder = newParentNode.ChildNodes.Count;
                    }
                    else
                    {
                        tempNewDisplayOrder = newParentNode.ChildNodes.Count + 1;
                    }
                }
                else
                {
                    tempNewDisplayOrder = navHierarchy.NavNodeViewModels[destNodeID].DisplayOrder;
                }
                //Special handling is required if the child being moved is a Derived Parameter or Sample Derived Parameter; DP and SDP have stricter ordering
                //requirements than other types that can be moved around freely in the hierarchy.
                if (draggedNode.ConfigModelType == ConcreteType.DerivedInterfaceModel)
                {
                    // Derived Parameters must stay in the leading block of Derived Parameter
                    // slots. The target is clamped to the number of Derived Parameters, plus one
                    // when the node comes from another parent. For example, with 3 Derived
                    // Parameters under a new parent, a drop at 7 becomes 4.
                    int maxDpDisplayOrder =
                            newParentNode.Children.Count(c => c.ConfigModelType == ConcreteType.DerivedInterfaceModel);

                    if (!parentsAreSame)
                    {
                        maxDpDisplayOrder++;
                    }

                    if (tempNewDisplayOrder > maxDpDisplayOrder)
                    {
                        tempNewDisplayOrder = maxDpDisplayOrder;
                    }
                }

                //When moving a physical device under another physical device,
                //DisplayOrder must be set so that it appears after any Derived Parameters in that hierarchy.
                if (isPhysicalDevice(draggedNode.ConfigModelType) && isPhysicalDevice(newParentNode.ConfigModelType))
                {
                    // A physical device under another physical device must follow every Derived
                    // Parameter. For example, with 2 Derived Parameters a target of 1 or 2 becomes
                    // 3. This runs after the Derived Parameter clamp, so the clamp must not be
                    // moved after it.
                    int minDisplayOrder =
                            newParentNode.Children.Count(
                            c => c.ConfigModelType == ConcreteType.DerivedInterfaceModel);
                    if (tempNewDisplayOrder <= minDisplayOrder)
                    {
                        tempNewDisplayOrder = minDisplayOrder + 1;
                    }
                }

                //Determine the REAL new display order (a number 1 to array.count) for the child to move to,
                //based on its position before/after its target, and whether or not the dest. parent == old parent.
                int newDisplayOrder = 0;

                // Any dropPosition other than over, before or after leaves newDisplayOrder at 0.
                switch (dropPosition.ToLower())
                {
                    case "over":
                        newDisplayOrder = tempNewDisplayOrder;
                        break;
                    case "before":
                        // On a same-parent move downward, taking the dragged node out shifts later
                        // siblings up by one. For example, moving from 2 to "before" 5 ends at 4.
                        if (parentsAreSame && tempNewDisplayOrder > oldDisplayOrder)
                        {
                            newDisplayOrder = tempNewDisplayOrder - 1;
                        }
                        else
                        {
                            newDisplayOrder = tempNewDisplayOrder;
                        }
                        break;
                    case "after":
                        // On a same-parent move downward, "after" the target takes the target's
                        // current number, because the target shifts up once the dragged node
                        // leaves. For example, moving from 2 to "after" 5 ends at 5. In every
                        // other case "after" is the target's number plus 1.
                        if (parentsAreSame && tempNewDisplayOrder > oldDisplayOrder)
                        {
                            newDisplayOrder = tempNewDisplayOrder;
                        }
                        else
                        {
                            newDisplayOrder = tempNewDisplayOrder + 1;
                        }
                        break;
                }

                // The view-model tree is updated before the state is serialized. The reply lists
                // the new DisplayOrder of every node the move touched.
                HashSet<Guid> modifiedNodes = moveChildNode(draggedNode, oldParentNode, newParentNode, (short)newDisplayOrder);
                _configRepository.SerializeState();

                var modifiedNodeInfo = new Dictionary<string, string>();
                foreach (Guid nodeID in modifiedNodes)
                {
                    modifiedNodeInfo.Add(nodeID.ToString(), navHierarchy.NavNodeViewModels[nodeID].DisplayOrder.ToString());
                }

                //Update the order in the nav hierarchy, save the state
                return Json(new { modifiedNodeInfo }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error saving node position for adragged node.  DraggedNodeID: {0}, ParentNodeID: {1}, DestinationNodeID {2}, DropPosition: {3}.", draggedNodeID, parentNodeID, destNodeID, dropPosition);

                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        private bool isPhysicalDevice(ConcreteType configModelType)
        {
            if (configModelType == ConcreteType.StandardPhysicalDeviceModel || configModelType == ConcreteType.TimeServerModel)
                return true;

            return false;
        }

        public JsonResult SearchConfiguration(string searchString)
        {
            searchString = Uri.UnescapeDataString(searchString);
            var matches = new List<SearchMatch>();
            foreach (var model in _configRepository.WorkingDeviceConfiguration.ConfigModels.Values)
            {
                var configModelMatches = model.MatchesSearch(searchString);
                matches.AddRange(configModelMatches);
            }
            return Json(matches, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Configuration Release database actions

        /// <summary>
        /// Returns a list of Configuration Releases from the database, using Kendo Grid pagination
        /// </summary>
        /// <param name="request">DataSourceRequest</param>
        /// <returns>Returns the Kendo result as JSON</returns>
        public JsonResult SelectConfigRelease_Read([DataSourceRequest] DataSourceRequest request)
        {
            //Convert the model to a view model
            IEnumerable<ConfigurationReleaseViewModel> configReleasesQuery = _configRepository.ConfigurationReleases
                .Select(r => new ConfigurationReleaseViewModel
                {
                    XmlReleaseID = r.XmlReleaseID,
                    ReleasedByUser = r.ReleasedByUser,
                    ReleaseTimestamp = r.ReleaseTimestamp,
                    ReleaseDescription = r.ReleaseDescription
                })
                .OrderByDescending(r => r.ReleaseTimestamp);

            //The total data set size (needed for the grid to render properly)
            var total = configReleasesQuery.Count();

            //Only paginate if we need to; there is an issue with kendo and paginating when you only dispaly a few entities and youre on the last page
            if (request.Page > 0)
            {
                configReleasesQuery = configReleasesQuery.Skip((request.Page - 1) * request.PageSize);
            }
            configReleasesQuery = configReleasesQuery.Take(request.PageSize);

            //Build the Kendo result
            var result = new DataSourceResult { Data = configReleasesQuery.ToList(), Total = total };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Loads a configuration release from the database
        /// </summary>
        /// <param name="xmlReleaseID">The configuration release ID of the previous configuration release to load</param>
        /// <returns>Returns the result as JSON</returns>
        public JsonResult LoadConfigurationRelease(Guid xmlReleaseID)
        {
            //Verify that the working configuration is empty
            if (_configRepository.WorkingDeviceConfiguration.ConfigModels.Count > 0 || _configRepository.WorkingDeviceConfiguration.DeletedConfigModels.Count > 0)
            {
                string errorMrg =
                    "The configuration must be cleared before loading a previous configuration release.  If no objects are seen in the configuration, be sure that all changes have been saved.";

                return Json(new { errorMessage = errorMrg, success = false }, JsonRequestBehavior.AllowGet);
            }

            //Verify that the configuration release that they want to inflate exists in the database
            if (_configRepository.GetConfigurationRelease(xmlReleaseID) == null)
            {
                return Json(new { errorMessage = "The requested configuration release was not found.", success = false }, JsonRequestBehavior.AllowGet);
            }

            //Load the configuration release
            try
            {
                _configRepository.InflateReleaseToWorkingConfiguration(xmlReleaseID);

                // Every inflated model is marked Modified so that the next save writes it.
                foreach (var configModel in _configRepository.WorkingDeviceConfiguration.ConfigModels.Values)
                {
                    configModel.State = CallarelModelState.Modified;
                }
                _configRepository.SerializeState();
                _navHierarchy = getNavHierarchy();
            }
            catch (Exception ex)
            {
                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }

            return Json(new {success = true}, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Clear Configuration, Import and Export Zip Ship actions

        /// <summary>
        /// Clear the Working Configuration
        /// </summary>
        /// <returns>Returns the result as JSON</returns>
        public JsonResult ClearConfiguration()
        {
            int deviceConfigurationCount = _configRepository.WorkingDeviceConfiguration.ConfigModels.Count;
            try
            {
                // Hidden warnings are cleared for all users before the models are removed, because
                // matching uses the models that still exist. An empty configuration is left
                // untouched, and the reply reports its count of 0.
                if (deviceConfigurationCount > 0)
                {
                    removeHiddenValWarnings();

                    _configRepository.ClearWorkingConfiguration();
                }
            }
            catch (Exception ex)
            {
                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = true, objectCount = deviceConfigurationCount, configurationStatus = ConfigurationStatus.SavedNotPublished }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Imports a Zip Ship into the Working Configuration.
        /// </summary>
        /// <param name="uploadZipShipFile">Zip Ship file containing XML</param>
        /// <returns>
        /// Returns the import results as JSON, or the error text as content.
        /// </returns>
        [HttpPost]
        public ActionResult ImportZipShip(IEnumerable<HttpPostedFileBase> uploadZipShipFile)
        {
            string importResult = "";
            try
            {
                if (uploadZipShipFile == null || !uploadZipShipFile.Any())
                {
                    return Content("No Zip Ship file received.");
                }

                if (_configRepository.WorkingDeviceConfiguration.ConfigModels.Any())
                {
                    throw new ConfigurationImportException("The Working Configuration has not been cleared.<br/>The Working Configuration must be cleared and saved before a Zip Ship can be imported.");
                }

                //When importing a zip ship, we have to verify that the configuration has been saved, else we will be left with
                //a non-empty Deleted configuration and saving the following Zip Ship would fail.
                if (_configRepository.WorkingDeviceConfiguration.DeletedConfigModels.Any())
                {
                    throw new ConfigurationImportException("The Working Configuration has pending deletions.  Changes to the Working Configuration must be saved before a Zip Ship can be imported.");
                }

                HttpPostedFileBase file = uploadZipShipFile.First();

                if (file.ContentType != "application/x-zip-compressed" && file.ContentType != "application/zip")
                {
                    throw new ConfigurationImportException("File " + Path.GetFileName(file.FileName) + " is not a valid Zip Ship file.");
                }

                if (file.ContentLength == 0)
                {
                    throw new ConfigurationImportException("No file found.");
                }

                // Only the file name part is kept, so the upload lands directly in the temp
                // folder. Any earlier file with the same name is deleted first.
                var filePath = Path.Combine(Path.GetTempPath (), Path.GetFileName(file.FileName));
                System.IO.File.Delete(filePath);
                file.SaveAs(filePath);

                bool wasValidZipship;
                var result = _configRepository.ImportZipShip(filePath, out wasValidZipship, ref importResult);

                if (!wasValidZipship)
                {
                    throw new ConfigurationImportException("File " + filePath + " is not a valid Zip Ship file.");
                }

                if (result)
                {
                    _configRepository.SerializeState();
                    return Json(new { importResultType = "info", importResult }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    importResult += "Error:  Zip Ship was not imported.";
                    return Content(importResult);
                }
            }

            catch (ConfigurationImportException ex)
            {
                // Both catch blocks read the first file, which exists because empty input returned
                // before any exception.
                var file = uploadZipShipFile.First();

                _logger.Error(ex, "Error importing a Zip Ship file. File: {0}", Path.GetFileName(file.FileName));

                return Content(importResult + Environment.NewLine + "Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                var file = uploadZipShipFile.First();
                _logger.Error(ex, "Error importing a Zip Ship file. File: {0}", Path.GetFileName(file.FileName));
                return Content(importResult + Environment.NewLine + "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Create a new Zip Ship that is a subset of the Working Configuration, containing only changes (Adds, Modifies, and Deletes).
        /// </summary>
        /// <returns>ActionResult with filename</returns>
        public ActionResult CreateZipShip()
        {
            string filePath = "";
            try
            {
                filePath = _configRepository.GetZipShip();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered creating a Zip Ship from Configuration Release ID {0}.", _configRepository.CurrentConfigurationRelease?.XmlReleaseID);

                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { zipShipFileName = Path.GetFileName(filePath), success = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Download a Zip Ship that was created by a previous call to CreateZipShip()
        /// </summary>
        /// <param name="zipShipFileName">Filename of the file to download</param>
        /// <returns>ActionResult with File</returns>
        [DeleteFile]
        public ActionResult DownloadZipShip(string zipShipFileName)
        {
            // Path.GetFileName keeps the download inside the temp folder. The DeleteFile attribute
            // handles the file after the response.
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(zipShipFileName));

            return File(filePath, "application/x-zip-compressed", zipShipFileName);
        }

        #endregion

        #region Used by Detect Interfaces on COM port (set Sensor Interface for Use Dialog)

        /// <summary>
        /// Provides a list of COM ports to DetectInterfaces for the dialog for setting an
        /// external Sensor Interface for use.  The COM ports are determined from the
        /// operating system as well as the current configuration to determine which
        /// ones are actually available to be used.
        /// </summary>
        /// <returns>JsonResult containing a list of COM ports</returns>
        public JsonResult DetectOnComPort_Read()
        {
            var lockedPorts = new List<string>();

            //Add enabled data interface COM ports from the current configuration
            if (_configRepository.CurrentDeviceConfiguration != null)
            {
                // Ports held by enabled COM interfaces in the current configuration are excluded.
                // Names are built as "COM" plus the number to match SerialPort.GetPortNames.
                lockedPorts.AddRange(
                    _configRepository.CurrentDeviceConfiguration.ConfigModels.Values
                    .Where(cm => cm is ComInterfaceModel && ((cm as ComInterfaceModel)).IsEnabled)
                    .Select(cm => "COM" + (cm as ComInterfaceModel).ComPort.ToString()));
            }

            //Add ignored ports from the Detection Log, except those ignored automatically
            lockedPorts.AddRange(_detectedMessageRepository.GetIgnoredComPorts()
                .Where(p => p.IgnoreReason.ID != 1)
                .Select(p => "COM" + p.ComPort.ToString()));

            //Get the system COM ports that are not locked
            var systemDetectedPorts = System.IO.Ports.SerialPort.GetPortNames();

            var availableComPorts = systemDetectedPorts
                    .Where(p => !lockedPorts.Contains(p))
                    .Select(p => new SelectListItem { Text = p, Value = p }).ToList();

            return Json(availableComPorts, JsonRequestBehavior.AllowGet);
        }

        #endregion

        /// <summary>
        /// Helper method to start the fsdb sync process.
        ///  Sets up and starts the system to sync local folder data to the FSDB data store.
        /// </summary>
        /// <returns>JSON object referencing success or failure</returns>
        public async Task<JsonResult> StartFsdbSync()
        {
            var success = true;
            try
            {
                // AggregateException is caught separately so that each inner exception is logged
                // on its own line.
                await startFsdbSync();
            }
            catch (AggregateException ex)
            {
                foreach (var innerException in ex.InnerExceptions)
                {
                    _logger.Error(innerException, "Error calling RunFsdbSynchronization on the ConfigHub.");
                }
                success = false;
                var error = "Error calling RunFsdbSynchronization on the ConfigHub:  " + ex.Message;
                return
                    Json(new
                         {
                             success,
                             errorMessage = error
                         },
                        JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error calling RunFsdbSynchronization on the ConfigHub.");
                success = false;
                var error = "Error calling RunFsdbSynchronization on the ConfigHub:  " + ex.Message;
                return
                    Json(new
                         {
                             success,
                             errorMessage = error
                         },
                        JsonRequestBehavior.AllowGet);
            }

            return
                Json(new
                     {
                         success
                     }, JsonRequestBehavior.AllowGet);
        }

        #region Helpers

        public void SetNodeSelected(Guid nodeId)
        {
            _configRepository.SelectedNode = nodeId;
        }

        public void SetNodeExpanded(Guid nodeId)
        {
            _configRepository.ExpandedNodes.Add(nodeId);
        }

        public void SetNodeCollapsed(Guid nodeId)
        {
            _configRepository.ExpandedNodes.Remove(nodeId);
        }

        /// <summary>
        /// Sets whether or not to use Display Name or Name for Identification in the tree view
        /// </summary>
        public void SetUseDisplayNames(bool useDisplayNameForIdent)
        {
            var userId = User.Identity.GetUserIdAsGuid();
            _userStore.SetUserSetting(userId, "UseDisplayNamesForID", useDisplayNameForIdent.ToString());
            // Remove then Add replaces any cached value. Remove on a missing key is harmless.
            _configRepository.UseDisplayNames.Remove(userId);
            _configRepository.UseDisplayNames.Add(userId, useDisplayNameForIdent);
        }

        /// <summary>
        /// Gets whether or not to use Display Name or name for Identification in the tree view
        /// </summary>
        private bool getUseDisplayNames()
        {
            bool useDisplayNames;

            // Users with no cached choice default to names instead of display names.
            if (!_configRepository.UseDisplayNames.TryGetValue(User.Identity.GetUserIdAsGuid(), out useDisplayNames))
            {
                return false;
            }

            return useDisplayNames;
        }

        /// <summary>
        /// Method to sort the children of a Nav Node View Model by Name and update its display orders
        /// </summary>
        [HttpPost]
        public ActionResult SortChildren(Guid parentNodeID, bool sortDescending = false)
        {
            try
            {
                //Get the NavNodeViewModel
                var parentNode = NavHierarchy.NavNodeViewModels[parentNodeID];

                //Sort
                var modifiedNodes = sortChildren(parentNode, sortDescending);
                _configRepository.SerializeState();

                var modifiedNodeInfo = new Dictionary<string, string>();
                foreach (Guid nodeID in modifiedNodes)
                {
                    modifiedNodeInfo.Add(nodeID.ToString(), NavHierarchy.NavNodeViewModels[nodeID].DisplayOrder.ToString());
                }

                return Json(new { modifiedNodeInfo }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Error sorting the children of a treeview node.  Parent Node ID: {0}", parentNodeID));
                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region Navigation Tree View Nav Hierarchy View Model Methods

        /// <summary>
        /// Gets the Nav Node View Model
        /// </summary>
        /// <returns>NavNodeView Model</returns>
        private NavHierarchyViewModel getNavHierarchy()
        {
            var workingConfiguration = _configRepository.WorkingDeviceConfiguration;

            //Build the initial Navigation Hierarchy
            var navHierarchy = new NavHierarchyViewModel(getUseDisplayNames());

            //Setup the root Nodes (Sub-Categories well be left out to start with until we know they have data below them)
            var navCatNode = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.PhysicalDeviceCategory);
            var navNode = getNavNodeViewModel(navCatNode);
            navHierarchy.NavNodeViewModels.Add(navNode.NodeId, navNode);

            navCatNode = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.SensorInterfaceCategory);
            navNode = getNavNodeViewModel(navCatNode);
            navHierarchy.NavNodeViewModels.Add(navNode.NodeId, navNode);

            navCatNode = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.CalculatedCategory);
            navNode = getNavNodeViewModel(navCatNode);
            navHierarchy.NavNodeViewModels.Add(navNode.NodeId, navNode);

            navCatNode = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.SamosCalculatedCategory);
            navNode = getNavNodeViewModel(navCatNode);
            navHierarchy.NavNodeViewModels.Add(navNode.NodeId, navNode);

            //Config Models section (configured device models)
            setPhysicalInventoryDescendants(navHierarchy);

            //Interfaces section (configured data interface models)
            setSensorInterfaceDescendants(navHierarchy);

            //Derived Parameter Interfaces section (configured data interface models)
            setCalculatedDescendants(navHierarchy);

            //SAMOS Derived Parameter Interfaces section
            setSamosCalculatedDescendants(navHierarchy);

            //Get the Configuration Status
            navHierarchy.ConfigStatus = _configRepository.GetConfigStatus();

            // If the sync service is not installed, FsdbSyncClientServiceRunning keeps its
            // default; so it does without a service control manager (Mono), where none is.
            try
            {
                var fsdbService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "CALLARELFsdbSyncService");
                if (fsdbService != null)
                {
                    navHierarchy.FsdbSyncClientServiceRunning = fsdbService.Status == ServiceControllerStatus.Running;
                }
            }
            catch (NotImplementedException) { }
            navHierarchy.FsdbSubsystemEnabled = bool.Parse(_appSettingsRepository.GetApplicationSetting("SubsystemEnabled_FSDB"));

            return navHierarchy;
        }

        /// <summary>
        /// Returns a Nav Node View Model for a given NavCatNodeViewModel
        /// </summary>
        /// <param name="catNode">NavCatNodeViewModel</param>
        /// <returns>NavNodeViewModel</returns>
        private NavNodeViewModel getNavNodeViewModel(NavCatNodeViewModel catNode)
        {
            bool catNodeSelected = _configRepository.SelectedNode == catNode.NodeId;
            bool catNodeExpanded = _configRepository.ExpandedNodes.Contains(catNode.NodeId);
            return new NavNodeViewModel(catNode, catNodeSelected, catNodeExpanded);
        }

        /// <summary>
        /// Returns a Nav Node View Model for a given Config Model
        /// </summary>
        /// <param name="configModel">Config Model</param>
        /// <returns>NavNodeViewModel</returns>
        private NavNodeViewModel getNavNodeViewModel(ConfigModel configModel, bool useDisplayName)
        {
            bool configModelSelected = _configRepository.SelectedNode == configModel.ID;
            bool configModelExpanded = _configRepository.ExpandedNodes.Contains(configModel.ID);

            // A model is validated only when it has never been validated. The flags derive from
            // its errors: anything that is not a warning counts as an error.
            if (configModel.ValidationErrors == null)
            {
                fullyValidateModel(configModel);
            }
            var hasErrorsOrWarnings = configModel.ValidationErrors != null && configModel.ValidationErrors.Any(e => !(e.Level == ErrorLevel.Warning));
            var hasWarnings = configModel.ValidationErrors != null && configModel.ValidationErrors.Any(e => e.Level == ErrorLevel.Warning);

            return new NavNodeViewModel(configModel, configModelSelected, configModelExpanded, hasErrorsOrWarnings, useDisplayName, hasWarnings);
        }

        /// <summary>
        /// Performs extended validations of the config model that are not run during import
        /// </summary>
        /// <param name="model">config model for which to validate</param>
        private void fullyValidateModel(ConfigModel model)
        {
            _configRepository.ConfigurationValidator.ValidateConfigModel(model, null);
            // The costlier attribute validation runs only for models enabled for all owners.
            var isEnabledForAllDownloads = model.IsEnabledAllOwners;
            //don't run expensive BaseValidationService validations when config model has no enable for all downloadables
            if (isEnabledForAllDownloads)
            {
                base.TryValidateModel(model);
            }
        }


        /// <summary>
        /// Sets the sub-category and child Nav Node View Models under the Config Models category.
        /// </summary>
        /// <param name="navHierarchy">Navigation Hierarchy View Model</param>
        private void setPhysicalInventoryDescendants(NavHierarchyViewModel navHierarchy)
        {
            //Get the node for the Config Models main category and its view model
            var hierarchyNode = navHierarchy.NavNodeViewModels.Values.First(c => c.CatNodeType == NavCatNodeType.PhysicalDeviceCategory);
            short displayOrder = 0;

            //Update the Name of any of the platform and source sub-categories to reflect the TYPE that is in it (if one exists)
            var models = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is PhysicalDeviceModel).Cast<PhysicalDeviceModel>();

            //Unconfigured Processors have no type
            var subCatNav = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.PhysicalDeviceSubCat && c.Name == "Unknown");
            var subCatParent = getNavNodeViewModel(subCatNav);
            var nonInstalledModels = models.Where(m => m.Type == null).OrderBy(m => m.DisplayOrder);
            if (populateSubCatWithChildConfigModels(subCatParent, nonInstalledModels, navHierarchy))
            {
                displayOrder++;
                var subCatRelationship = new NodeChildRelationship(subCatParent.NodeId, NodeChildRelationshipType.Owner, displayOrder);
                hierarchyNode.ChildNodes.Add(subCatRelationship);
                hierarchyNode.Children.Add(subCatParent);
            }

            foreach (var pdType in _configRepository.GetTopLevelPhysicalDeviceTypes())
            {
                // An empty type name has no matching sub-category, so it is skipped before First()
                // would throw.
                if (pdType == "")
                {
                    continue;
                }
                // The counter advances even when a type sub-category ends up empty and is not
                // added, so sub-category orders can have gaps.
                displayOrder++;
                subCatNav = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.PhysicalDeviceSubCat && c.Name == pdType);
                subCatParent = getNavNodeViewModel(subCatNav);
                var subCatModels = _configRepository.GetPhysicalDevices(pdType);
                if (populateSubCatWithChildConfigModels(subCatParent, subCatModels, navHierarchy))
                {
                    var subCatRelationship = new NodeChildRelationship(subCatParent.NodeId, NodeChildRelationshipType.Owner, displayOrder);
                    hierarchyNode.ChildNodes.Add(subCatRelationship);
                    hierarchyNode.Children.Add(subCatParent);
                }
            }
        }

        /// <summary>
        /// Sets the sub-category and child Nav Node View Models under the Interfaces category.
        /// </summary>
        /// <param name="navHierarchy">Navigation Hierarchy View Model</param>
        private void setSensorInterfaceDescendants(NavHierarchyViewModel navHierarchy)
        {
            //Get the node for Interfaces the main category and its view model
            var hierarchyNode = navHierarchy.NavNodeViewModels.Values.First(c => c.CatNodeType == NavCatNodeType.SensorInterfaceCategory);
            short displayOrder = 0;

            //Update the Name of any of the platform and source sub-categories to reflect the TYPE that is in it (if one exists)
            //Model Not Installed and Unknown will have null Types
            var subCatNav = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.SensorInterfaceSubCat && c.Name == "Not Installed");
            var subCatParent = getNavNodeViewModel(subCatNav);
            var subCatModels = _configRepository.GetNotInstalledSensorInterfaces();
            if (populateSubCatWithChildConfigModels(subCatParent, subCatModels, navHierarchy))
            {
                displayOrder++;
                var subCatRelationship = new NodeChildRelationship(subCatParent.NodeId, NodeChildRelationshipType.Owner, displayOrder);
                hierarchyNode.ChildNodes.Add(subCatRelationship);
                hierarchyNode.Children.Add(subCatParent);
            }

            subCatNav = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.SensorInterfaceSubCat && c.Name == "Unknown");
            subCatParent = getNavNodeViewModel(subCatNav);
            // Installed interfaces whose installing device has a null Type go under "Unknown". The
            // cast assumes the installed model is a PhysicalDeviceModel.
            subCatModels = _configRepository.WorkingDeviceConfiguration.TopLevelModels.Where(m => m is SensorInterfaceModel && !(m is DerivedInterfaceModel))
                .Cast<SensorInterfaceModel>().Where(m => m is IInstallableConfigModel && (m as IInstallableConfigModel).IsInstalled && ((PhysicalDeviceModel)(m as IInstallableConfigModel).CurrentlyInstalledModel).Type == null).OrderBy(m => m.DisplayOrder);
            if (populateSubCatWithChildConfigModels(subCatParent, subCatModels, navHierarchy))
            {
                displayOrder++;
                var subCatRelationship = new NodeChildRelationship(subCatParent.NodeId, NodeChildRelationshipType.Owner, displayOrder);
                hierarchyNode.ChildNodes.Add(subCatRelationship);
                hierarchyNode.Children.Add(subCatParent);
            }

            //Add the Data Interfaces
            foreach (var pdType in _configRepository.GetInstalledPhysicalDeviceTypes())
            {
                //blank indicates either installed device that it not of a supported type, or the installed device did not have a type and hence no value for the category name could be determined
                if (pdType == "")
                {
                    continue;
                }
                displayOrder++;
                subCatNav = navHierarchy.NavCatNodeReference.First(c => c.NodeType == NavCatNodeType.SensorInterfaceSubCat && c.Name == pdType);
                subCatParent = getNavNodeViewModel(subCatNav);
                subCatModels = _configRepository.GetInstalledSensorInterfaces(pdType);
                if (populateSubCatWithChildConfigModels(subCatParent, subCatModels, navHierarchy))
                {
                    var subCatRelationship = new NodeChildRelationship(subCatParent.NodeId, NodeChildRelationshipType.Owner, displayOrder);
                    hierarchyNode.ChildNodes.Add(subCatRelationship);
                    hierarchyNode.Children.Add(subCatParent);
                }
            }
        }

        /// <summary>
        /// Sets the child Nav Node View Models under the Calculated Measurements category.
        /// </summary>
        /// <param name="navHierarchy">Navigation Hierarchy View Model</param>
        private void setCalculatedDescendants(NavHierarchyViewModel navHierarchy)
        {
            //Get the node for the "Calculated Measurements" main category and its view model
            var hierarchyNode = navHierarchy.NavNodeViewModels.Values.First(c => c.CatNodeType == NavCatNodeType.CalculatedCategory);

            //Get the DPs
            var derivedInterfaces = _configRepository.GetDerivedInterfaces();
            foreach (var derivedInterface in derivedInterfaces)
            {
                var navNodeViewModel = getNavNodeViewModelOrNew(derivedInterface, navHierarchy);
                var childRelationship = new NodeChildRelationship(navNodeViewModel.NodeId, NodeChildRelationshipType.Owner, derivedInterface.DisplayOrder);

                hierarchyNode.ChildNodes.Add(childRelationship);
                hierarchyNode.Children.Add(navNodeViewModel);
            }
        }

        /// <summary>
        /// Sets the SAMOS Interfaces category and child Nav Node View Models under the SAMOS Measurements category.
        /// </summary>
        /// <param name="navHierarchy">Navigation Hierarchy View Model</param>
        private void setSamosCalculatedDescendants(NavHierarchyViewModel navHierarchy)
        {
            //Get the node for the "Samos_DerivedParameters" main category and its view model
            var hierarchyNode = navHierarchy.NavNodeViewModels.Values.First(c => c.CatNodeType == NavCatNodeType.SamosCalculatedCategory);

            //Get the SAMOS DPs
            var samosDerivedInterfaces = _configRepository.GetSamosDerivedInterfaces();
            foreach (var samosDerivedInterface in samosDerivedInterfaces)
            {
                var navNodeViewModel = getNavNodeViewModelOrNew(samosDerivedInterface, navHierarchy);
                var childRelationship = new NodeChildRelationship(navNodeViewModel.NodeId, NodeChildRelationshipType.Owner, samosDerivedInterface.DisplayOrder);

                hierarchyNode.ChildNodes.Add(childRelationship);
                hierarchyNode.Children.Add(navNodeViewModel);
            }
        }

        /// <summary>
        /// Populates a given Sub-category Nav Node View Model with its child Config Model Nav Node View Models
        /// </summary>
        /// <param name="subCat">Sub-category Nav Node View Model</param>
        /// <param name="configModels">Config Models that are child of the sub-category</param>
        /// <param name="navHierarchy">Navigation Hierarchy View Model</param>
        private bool populateSubCatWithChildConfigModels(NavNodeViewModel subCat, IEnumerable<ConfigModel> configModels, NavHierarchyViewModel navHierarchy)
        {
            foreach (var configModel in configModels)
            {
                var navNodeViewModel = getNavNodeViewModelOrNew(configModel, navHierarchy);
                var childRelationship = new NodeChildRelationship(
                        navNodeViewModel.NodeId,
                        NodeChildRelationshipType.Owner,
                         (configModel as IDisplayOrderedObject).DisplayOrder);

                subCat.ChildNodes.Add(childRelationship);
                subCat.Children.Add(navNodeViewModel);
            }

            //No point in adding the sub-category unless there is something in it
            if (subCat.ChildNodes.Any(c => c.Type == NodeChildRelationshipType.Owner))
            {
                navHierarchy.NavNodeViewModels.Add(subCat.NodeId, subCat);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Create a Config Model Nav Node View Model if it does not exist in the Nav Hierarchy,
        /// else a reference to the Config Model Nav Node View Model currently existing in the Nav Hierarchy is returned.
        /// </summary>
        /// <param name="configModel">Config Model for which a new Naig Node View Model should be created</param>
        /// <param name="navHierarchy">the Navigation Hierarchy</param>
        /// <returns>Nav Node View Model</returns>
        private NavNodeViewModel getNavNodeViewModelOrNew(ConfigModel configModel, NavHierarchyViewModel navHierarchy)
        {
            // Each model appears only once in NavNodeViewModels. A model reached again through
            // another relationship reuses the existing node, which also stops the recursion from
            // repeating.
            if (navHierarchy.NavNodeViewModels.ContainsKey(configModel.ID))
            {
                return navHierarchy.NavNodeViewModels[configModel.ID];
            }

            //Build the new NavNodeViewMode
            var navNodeViewModel = getNavNodeViewModel(configModel, navHierarchy.UseDisplayNamesForIdent);
            // The node is registered before its children are built, so a cycle back to this model
            // finds it instead of recursing again.
            navHierarchy.NavNodeViewModels.Add(navNodeViewModel.NodeId, navNodeViewModel);

            //Setup any Children...
            populateNodeRelationships(configModel, navNodeViewModel, navHierarchy);

            return navNodeViewModel;
        }

        /// <summary>
        /// Populate the child/display relationships for a Nav Node View Mode using its underlying Config Model relationships
        /// </summary>
        /// <param name="model">Underlying Config Model</param>
        /// <param name="viewModel">Nav Node View Model</param>
        /// <param name="navHierarchy">the Navigation Hierarchy</param>
        private void populateNodeRelationships(ConfigModel model, NavNodeViewModel viewModel, NavHierarchyViewModel navHierarchy)
        {
            //Create an NavNodeViewModel for each relationships, add it to the parent. Recussive call!
            foreach (var relationship in model.Relationships.OrderBy(r => r.DisplayOrder))
            {
                if (relationship.RelatedConfigModel != null)
                {
                    var childNavNodeViewModel = getNavNodeViewModelOrNew(relationship.RelatedConfigModel, navHierarchy);

                    switch (relationship.Type)
                    {
                        case RelationshipType.Owner:
                            //Build the child/display relationship
                            viewModel.ChildNodes.Add(new NodeChildRelationship(
                                childNavNodeViewModel.NodeId,
                                NodeChildRelationshipType.Owner,
                                relationship.DisplayOrder,
                                relationship.RelationshipName));
                            viewModel.Children.Add(childNavNodeViewModel);
                            break;
                        case RelationshipType.CurrentInstallation:
                            //Add the installation only to models that are not physical devices
                            if (!(model is PhysicalDeviceModel))
                            {
                                var currentInstallationNavViewModel = getNavNodeViewModel(relationship.RelatedConfigModel, navHierarchy.UseDisplayNamesForIdent);
                                currentInstallationNavViewModel.Name = relationship.RelationshipName + ":  " + currentInstallationNavViewModel.Name;
                                currentInstallationNavViewModel.ImageUrl = "/Content/images/Installation.png";
                                currentInstallationNavViewModel.IsCurrentInstNode = true;

                                viewModel.ChildNodes.Add(new NodeChildRelationship(
                                        childNavNodeViewModel.NodeId,
                                        NodeChildRelationshipType.CurrentInstallation,
                                        relationship.DisplayOrder,
                                        relationship.RelationshipName));
                                viewModel.Children.Add(currentInstallationNavViewModel);
                            }
                            break;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Move a configuration model to a new destination, and update Display Orders of the old parents, new parents and descendent relationships
        /// </summary>
        /// <param name="childBeingMoved">The child configuration model being moved</param>
        /// <param name="oldParent">The parent of childBeingMoved before the change.</param>
        /// <param name="newParent">The parent of childBeingMoved after the change.</param>
        /// <param name="newChildRelDisplayOrder">The new display order for the display relationship for childBeingMoved</param>
        /// <returns>The IDs of the modified nodes.</returns>
        private HashSet<Guid> moveChildNode(NavNodeViewModel childBeingMoved, NavNodeViewModel oldParent, NavNodeViewModel newParent, short newChildRelDisplayOrder)
        {
            var navHierarchy = NavHierarchy;
            var collUtil = new CollectionUtilities(_configRepository, navHierarchy);
            collUtil.MoveNavNodeViewModel(childBeingMoved, oldParent, newParent, newChildRelDisplayOrder);

            ConfigModel newParentModel = null;
            // The new parent may be a category node with no ConfigModel behind it. In that case
            // newParentModel stays null.
            if (_configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Any(m => m.ID == newParent.NodeId))
            {
                newParentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[newParent.NodeId];
            }             

            ConfigModel childBeingMovedModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[childBeingMoved.NodeId];

            // A child with no InstalledBy relationship is a top-level model. In that case
            // oldParentModel stays null and the top-level move is used.
            RelationshipModel oldInstalledBy = childBeingMovedModel.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy);
            ConfigModel oldParentModel = null;

            if (oldInstalledBy != null)
            {
                Guid oldParentId = oldInstalledBy.RelatedConfigModel.ID;
                oldParentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[oldParentId];
            }
            //Pass child and parent to common method in CollectionUtilities to complete the move and recalculate Display Orders
            HashSet<Guid> modifiedNodes = new HashSet<Guid>();
            if (oldParentModel == null)
            {
                modifiedNodes = collUtil.MoveTopLevelConfigModel(childBeingMovedModel, newChildRelDisplayOrder);
            }
            else
            {
                modifiedNodes = collUtil.MoveChildConfigModel(childBeingMovedModel, oldParentModel, newParentModel, newChildRelDisplayOrder);
            }

            // The moved node is always added, even if the utility did not report it.
            modifiedNodes.Add(childBeingMoved.NodeId);

            return modifiedNodes;
        }

        /// <summary>
        /// Sorts the children of a given NavNodeViewModel by the Name property and reassigns display orders.
        /// Derived Parameters and current installation nodes are not sorted; the sorted children are numbered
        /// after the Derived Parameters.
        /// </summary>
        /// <param name="parentNode">The parent Nav Node View Model to sort the children of</param>
        private HashSet<Guid> sortChildren (NavNodeViewModel parentNode, bool sortDescending)
        {
            var modifiedNodes = new HashSet<Guid>();
            var collUtil = new CollectionUtilities(_configRepository, NavHierarchy);

            List<NavNodeViewModel> sortedChildren = new List<NavNodeViewModel>();
            // Derived Parameters stay in place at the top and are numbered first. Sorted children
            // are numbered after them. For example, with 2 Derived Parameters the first sorted
            // child gets 3.
            var displayOrderInitialValue = parentNode.Children.Where(c => c.ConfigModelType == ConcreteType.DerivedInterfaceModel).Count();
            //Sort the Children by Name, and start the numbering how we need it
            if (sortDescending)
            {
                 //Sort the Children by Name...with sensible sorting: get all COM ports, and make sure COM1 gets sorted before say, COM 11 (because 1 < 11), by adding a leading 0 to COM1
                sortedChildren = parentNode.Children.Where(c => c.ConfigModelType != ConcreteType.DerivedInterfaceModel && !c.IsCurrentInstNode).OrderByDescending(c =>
                    Regex.Replace(c.Name, @"COM\d\b", x => "COM0" + x.Value.Substring(3, 1))).ToList();
            }
            else
            {
                //Sort the Children by Name...with sensible sorting: get all COM ports, and make sure COM1 gets sorted before say, COM 11 (because 1 < 11), by adding a leading 0 to COM1
                sortedChildren = parentNode.Children.Where(c => c.ConfigModelType != ConcreteType.DerivedInterfaceModel && !c.IsCurrentInstNode).OrderBy(c =>
                    Regex.Replace(c.Name, @"COM\d\b", x => "COM0" + x.Value.Substring(3, 1))).ToList();
            }
            // Children are renumbered one at a time, in sorted order. Each move goes through the
            // same CollectionUtilities path as a drag-and-drop, so siblings shift the same way.
            // The modified IDs from every move are gathered so the client can refresh all of them.
            for (short i = 0; i < sortedChildren.Count; i++)
            {
                var modNodesFromOneMove = new HashSet<Guid>();
                //Retrieve the Child Nav Node View Model
                var childNavNodeViewModel = sortedChildren[i];

                //If the child's position in the list does not match its Display Order 
                short newChildDisplayOrder = (short)(i + 1 + displayOrderInitialValue);
                // Display orders are one-based and the Derived Parameters take the first slots. So
                // with 2 Derived Parameters the sorted children get 3, 4, 5 and so on. A child
                // already in its target slot is left alone and is not reported as modified.
                if (childNavNodeViewModel.DisplayOrder != newChildDisplayOrder) // DisplayOrder is a guaranteed one-based index
                { 
                    //"Move" the child to itself - causing the display order to be recalculated.
                    collUtil.MoveNavNodeViewModel(childNavNodeViewModel, parentNode, parentNode, newChildDisplayOrder);

                    var viewModelChild = _configRepository.WorkingDeviceConfiguration.ConfigModels[childNavNodeViewModel.NodeId];
                    //Get the relationship to the parent
                    var oldInstalledBy = viewModelChild.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy);
                    ConfigModel oldParentModel = null;

                    if (oldInstalledBy != null)
                    {
                        Guid oldParentModelId = oldInstalledBy.RelatedConfigModel.ID;
                        oldParentModel = _configRepository.WorkingDeviceConfiguration.ConfigModels[oldParentModelId];
                    }
                    //Tell the new parent to sort its children
                    if (oldParentModel == null)
                    {
                        // A model with no InstalledBy relationship is top level, so it is
                        // reordered among the top-level models instead.
                        modNodesFromOneMove = collUtil.MoveTopLevelConfigModel(viewModelChild, newChildDisplayOrder);
                    }
                    else
                    {
                        // The child stays under the same parent, so the old parent is passed as
                        // both source and destination.
                        modNodesFromOneMove = collUtil.MoveChildConfigModel(viewModelChild, oldParentModel, oldParentModel, newChildDisplayOrder);
                    }
                    
                    modNodesFromOneMove.Add(childNavNodeViewModel.NodeId);
                    modifiedNodes.AddRange(modNodesFromOneMove);
                }
            }

            return modifiedNodes;
        }

        /// <summary>
        /// Start the Fsdb Sync process.
        /// 
        /// Sets up and starts the system to sync local folder data to the FSDB data store.
        /// </summary>
        private async Task startFsdbSync()
        {
            // When the FSDB subsystem is disabled this returns quietly, and callers still report
            // success. bool.Parse throws if the setting is missing or not "true" or "false".
            if (!bool.Parse(_appSettingsRepository.GetApplicationSetting("SubsystemEnabled_FSDB")))
            {
                return;
            }
            // Connect's continuation is an async lambda, so ContinueWith returns a Task<Task>.
            // Unwrap makes the await wait for InvokeRunFsdbSynchronization, and faults from the
            // connection or the inner call reach the caller.
            await _configProvider.Connect().ContinueWith(async task =>
                                                           {
                                                               if (task.IsFaulted)
                                                               {
                                                                   _logger.Error(task.Exception.GetBaseException(),
                                                                       "There was an error setting up the SignalR connection to the Config Hub to start FSDB Sync.");
                                                                   await task;
                                                                   return;
                                                               }
                                                               _logger.Trace("Connected to Config Hub and calling to start FSDB Sync.");
                                                               await _configProvider.InvokeRunFsdbSynchronization();
                                                           }).Unwrap();
        }

        public JsonResult HideValidationWarning(int noOfDays, Guid configModelID, string propertyName, string validationMessage)
        {
            try
            {
                //hidden warning model for adding
                var warning = new HideValidationWarningModel { ConfigModelID = configModelID, PropertyName = propertyName, ValidationMessage = validationMessage, HideUntil = DateTime.UtcNow.AddDays(noOfDays) };

                var userId = User.Identity.GetUserIdAsGuid();
                var userWarningSetting = _userStore.GetUserSetting(userId, "HideCfeValWarnings");
                //new array/list of hidden warning to save
                var hiddenSetting = new[] { warning };
                // A new hide is appended to the user's existing list. Duplicates are not merged,
                // and expired entries are pruned during validation.
                if (userWarningSetting != null)
                {
                    var hiddenWarningList = JsonConvert.DeserializeObject<HideValidationWarningModel[]>(userWarningSetting).ToList();
                    hiddenWarningList.Add(warning);
                    hiddenSetting = hiddenWarningList.ToArray();
                }

                saveHideWarningUserSetting(userId, hiddenSetting);
            }
            catch (Exception ex)
            {
                var error = "Error encountered setting a validation warning to be hidden in user settings.";
                _logger.Error(ex, error);
                return Json(new { success = false, errorMessage = error }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = true }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult UnhideAllValidatonWarnings()
        {
            try
            {
                var userId = User.Identity.GetUserIdAsGuid();
                removeHiddenValWarnings(userId);
            }
            catch (Exception ex)
            {
                var error = "Error encountered unhiding all validation warnings in user settings.";
                _logger.Error(ex, error);
                return Json(new { errorMessage = "An error was encountered:  " + ex.Message, success = false }, JsonRequestBehavior.AllowGet);
            }

            // After unhiding, the validation reply is returned so the client can refresh its list.
            return ValidateConfiguration();
        }

        private void saveHideWarningUserSetting(Guid userID, HideValidationWarningModel[] hiddenWarnings)
        {
            var serializedUserWarningSetting = JsonConvert.SerializeObject(hiddenWarnings.ToArray(), Formatting.None);
            _userStore.SetUserSetting(userID, "HideCfeValWarnings", serializedUserWarningSetting);
        }

        /// <summary>
        /// Remove, for all users, the hidden validation warnings of config models that exist in the configuration
        /// </summary>
        private void removeHiddenValWarnings()
        {
            IEnumerable<user_setting> settings = _userStore.GetAllUserSettings("HideCfeValWarnings");

            foreach (var setting in settings)
            {
                removeHiddenValWarnings(setting.user_id.Value, setting.user_setting_value);
            }
        }

        /// <summary>
        /// Remove the hidden validation warnings for the specified user of config models that exist in the configuration
        /// </summary>
        /// <param name="userID">UserID to remove hidden validation warnings for</param>
        private void removeHiddenValWarnings(Guid userID)
        {
            var userWarningSetting = _userStore.GetUserSetting(userID, "HideCfeValWarnings");

            removeHiddenValWarnings(userID, userWarningSetting);
        }

        /// <summary>
        /// Remove the hidden validation warnings for the specified user of config models that exist in the configuration
        /// </summary>
        /// <param name="userID">UserID to remove hidden validation warnings for</param>
        /// <param name="hiddenWarningUserSettingJson">JSON object containing the list of hidden validation warnings to check/remove from</param>
        private void removeHiddenValWarnings(Guid userID, string hiddenWarningUserSettingJson)
        {
            if (hiddenWarningUserSettingJson != null)
            {
                var hiddenWarnings = JsonConvert.DeserializeObject<HideValidationWarningModel[]>(
                                    hiddenWarningUserSettingJson).ToList();
                var updated = false;

                // The loop walks backwards for RemoveAt. Hides are dropped for models that still
                // exist in the configuration, and the setting is written only if something
                // changed.
                for (int i = hiddenWarnings.Count - 1; i >= 0; i--)
                {
                    if (_configRepository.WorkingDeviceConfiguration.ConfigModels.ContainsKey(hiddenWarnings[i].ConfigModelID))
                    {
                        hiddenWarnings.RemoveAt(i);
                        updated = true;
                    }
                }

                if (updated)
                {
                    var serializedWarningObj = JsonConvert.SerializeObject(hiddenWarnings.ToArray(), Formatting.None);
                    _userStore.SetUserSetting(userID, "HideCfeValWarnings", serializedWarningObj);
                }
            }
        }

        public JsonResult CheckCurrentConfigValid()
        {
            var invalidMessage = _configRepository.GetCurrentConfigInvalidMessage();
            if (invalidMessage == null)
            {
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { success = false, errorMessage = invalidMessage }, JsonRequestBehavior.AllowGet);
        }
    }
}
