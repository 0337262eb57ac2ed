/*
 * Admin configuration endpoints that read and write application settings through the app-settings
 * repository, keeping SMTP credentials encrypted and scheduled submission times as text. Logging
 * on two WCF command services is started or stopped together, and a test email is sent through the
 * data-dissemination repository. The remaining actions feed grids of reference data sources per
 * data field category, built from the device-configuration repository and flagged with the current
 * reference field and the QAQC-faulted message definitions. Most actions catch and log exceptions
 * and still return a view or JSON, so failures show up as partial data or a false success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;

using NLog;

using CALLAREL.Web.Areas.Config.Models;
using CALLAREL.SystemConfigModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.Web.Models;
using CALLAREL.DataManagerModel;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationModel;
using CALLAREL.ElroDor.Interfaces;
using RENVARIA.Common.Encryption;
using RENVARIA.Common.Extensions;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    [AuthorizeAdminOnly]
    public class SettingsController : Controller
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly CALLAREL.ElroDor.Interfaces.IReferenceRepository _reference;
        private readonly IAppSettingsRepository _appSettings;
        private readonly IDataDisseminationRepository _ddRepo;
        /// <summary>
        /// Supplies, per category ID, the data field currently used as reference, and the set of
        /// message definition IDs flagged as QAQC-faulted; both are read while building grid rows.
        /// </summary>
        private readonly IReferenceDataSources _dataSources;
        /// <summary>
        /// Holds the settings list, the config model name mappings and the category references that
        /// the grid reads refresh and list.
        /// </summary>
        private readonly ISettingsManager _settingsMngr;
        private readonly IDeviceConfigurationRepository _deviceConfigRepo;

        /// <summary>
        /// With no parameterless constructor, MVC can build this controller only through a
        /// configured dependency resolver that supplies all six services.
        /// </summary>
        public SettingsController(CALLAREL.ElroDor.Interfaces.IReferenceRepository reference
                ,IAppSettingsRepository appSettings
                ,IDataDisseminationRepository ddRepo
                ,IReferenceDataSources dataSources
                ,ISettingsManager settingsMngr
                ,IDeviceConfigurationRepository deviceConfigRepo)
        {
            _reference = reference;
            _appSettings = appSettings;
            _ddRepo = ddRepo;
            _dataSources = dataSources;
            _settingsMngr = settingsMngr;
            _deviceConfigRepo = deviceConfigRepo;
        }

        // GET: Config/Settings
        public ActionResult Index()
        {
            var viewModel = new SettingsViewModel() {
                Settings = _settingsMngr.Settings.ToArray()
            };

            return View(viewModel);
        }

        // viewable by anonymous users to help with finding the default values
        [AllowAnonymous]
        public ViewResult NameMapping()
        {
            var viewModel = new NameMappingViewModel() {
                ConfigModelNameMappings = _settingsMngr.ConfigModelNameMappings.ToArray()
            };

            return View(viewModel);
        }

        // viewable by anonymous users to help with finding the default values
        [AllowAnonymous]
        public ViewResult ReferenceDataSources()
        {
            return View();
        }

        public ActionResult EmailSettings()
        {
            EmailSettingsViewModel model = new EmailSettingsViewModel();

            try
            {
                // The email folder is filled first, so it still reaches the view if a later
                // setting fails; any exception stops the remaining assignments and leaves those
                // fields at their defaults.
                model.EmailFolder = getEmailFolder();
                model.Host = _appSettings.GetApplicationSetting("SMTP.Host");
                // Convert.ToInt32 turns a null setting into 0 but throws on text such as "abc",
                // which also skips the username below.
                model.Port = Convert.ToInt32(_appSettings.GetApplicationSetting("SMTP.Port"));
                // The username is stored encrypted and decrypted here for display; the password
                // and app token are never read back and reach the view empty.
                model.Username = EncryptionManager.DecryptString(_appSettings.GetApplicationSetting("SMTP.Username")).ConvertToInsecureString();
                model.Password = null;
                model.AppToken = null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error retrieving email settings or settings are not available");
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EmailSettings(EmailSettingsViewModel model)
        {
            try
            {
                // Each setting is written only when the form supplies a value, so blank fields
                // keep the stored value; a port of 0 or less is likewise ignored.
                if (!String.IsNullOrEmpty(model.Host))
                {
                    _appSettings.SetApplicationSetting("SMTP.Host", model.Host);
                }

                if (model.Port > 0)
                {
                    _appSettings.SetApplicationSetting("SMTP.Port", model.Port.ToString());
                }

                if (!String.IsNullOrEmpty(model.Username))
                {
                    _appSettings.SetApplicationSetting("SMTP.Username", EncryptionManager.EncryptString(model.Username.ConvertToSecureString()));
                }

                // The secure password is turned into plain text only to test for whitespace; the
                // SecureString itself is what gets encrypted and stored.
                if (model.SecurePassword != null && !String.IsNullOrWhiteSpace(model.SecurePassword.ConvertToInsecureString()))
                {
                    _appSettings.SetApplicationSetting("SMTP.Password", EncryptionManager.EncryptString(model.SecurePassword));
                }

                if (model.SecureAppToken != null && !String.IsNullOrWhiteSpace(model.SecureAppToken.ConvertToInsecureString()))
                {
                    _appSettings.SetApplicationSetting("SMTP.AppToken", EncryptionManager.EncryptString(model.SecureAppToken));
                }

                // The writes are not grouped, so if a later write throws, the earlier ones stay
                // saved while the page reports failure.
                ViewBag.UpdateSuccessful = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error updating email settings!");
                ViewBag.UpdateSuccessful = false;
            }

            // The email folder is recomputed on every post because the form does not carry it;
            // this call sits outside the try, so an exception here is not caught by the handler
            // above.
            model.EmailFolder = getEmailFolder();

            return View(model);
        }

        public async Task<ViewResult> LoggingControl()
        {
            try
            {
                var client = new ACQ.WCF.ACQCommandClient();

                string state = await client.GetCurrentStateOfLoggingAsync();

                client.Close();

                // The view gets true whenever the reported state is anything other than "Started",
                // and also when the service cannot be reached, since the catch falls through to
                // View(true).
                return View(state != "Started");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error getting status of data logging!");
            }

            return View(true);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ViewResult> LoggingControl(bool EnableLogging)
        {
            // The success flag reflects only the ACQ service: it becomes true only after that call
            // and its Close complete.
            TempData["success"] = false;

            try
            {
                var client = new ACQ.WCF.ACQCommandClient();

                if (EnableLogging)
                {
                    await client.StartLoggingAsync();
                }
                else
                {
                    await client.StopLoggingAsync();
                }

                client.Close();

                // operation succeeded
                TempData["success"] = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error starting/stopping data logging!");
            }

            try
            {
                // The QAQC service is switched in its own try, so it is attempted even if the ACQ
                // call failed, and its failure is only logged without changing the success flag.
                var client = new CALLAREL.QAQC.WCF.QAQCCommandClient();

                if (EnableLogging)
                {
                    await client.StartLoggingAsync();
                }
                else
                {
                    await client.StopLoggingAsync();
                }

                client.Close();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error starting/stopping data logging!");
            }

            // The view gets the requested state, not a state read back from the services, in the
            // GET's form: true when logging is not running.
            return View(!EnableLogging);
        }

        public ActionResult SubmissionSettings()
        {
            SubmissionSettingsViewModel model = new SubmissionSettingsViewModel();

            var modelTime = _appSettings.GetApplicationSetting("TSG.SubmissionTime");
            TimeSpan submissionTime;

            // Each stored time is read on its own; a missing or unparseable value leaves that
            // model field at its default, e.g. "14:30" parses to 14 hours 30 minutes while "2:30
            // PM" fails and is skipped.
            if (!string.IsNullOrEmpty(modelTime) && TimeSpan.TryParse(modelTime, out submissionTime))
            {
                // The explicit cast relies on a conversion from TimeSpan defined on
                // SubmissionTime.
                model.TsgSubmissionTime = (SubmissionTime)submissionTime;
            }

            modelTime = _appSettings.GetApplicationSetting("SAMOS.SubmissionTime");
            if (!string.IsNullOrEmpty(modelTime) && TimeSpan.TryParse(modelTime, out submissionTime))
            {
                model.SamosSubmissionTime = (SubmissionTime)submissionTime;
            }

            modelTime = _appSettings.GetApplicationSetting("NCEI.SubmissionTime");
            if (!string.IsNullOrEmpty(modelTime) && TimeSpan.TryParse(modelTime, out submissionTime))
            {
                model.NceiSubmissionTime = (SubmissionTime)submissionTime;
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SubmissionSettings(SubmissionSettingsViewModel model)
        {
            try
            {
                // All three times are written unconditionally as their ToString text; the GET
                // shows them again only when that text is accepted by TimeSpan.TryParse.
                _appSettings.SetApplicationSetting("TSG.SubmissionTime", model.TsgSubmissionTime.ToString());
                _appSettings.SetApplicationSetting("SAMOS.SubmissionTime", model.SamosSubmissionTime.ToString());
                _appSettings.SetApplicationSetting("NCEI.SubmissionTime", model.NceiSubmissionTime.ToString());

                ViewBag.UpdateSuccessful = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error updating submission settings!");
                ViewBag.UpdateSuccessful = false;
            }

            return View(model);
        }

        [HttpPost]
        public async Task<JsonResult> TestEmail(string to)
        {
            // Starts as false, so an exception from the send reports failure to the caller, as a
            // false return value does.
            bool result = false;

            try
            {
                // The message goes to the single address posted by the caller, with a fixed
                // subject and body.
                result = await _ddRepo.SendEmailAsync(new CALLARELEmailModel() { To = to, Subject = "TEST Email Message from CALLAREL", Body = "This is a test email message sent from the CALLAREL system as requested by an administrator" }, false);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error sending test email!");
            }

            return Json(new { success = result });
        }

        [AllowAnonymous]
        public JsonResult RefDataSources_Read([DataSourceRequest] DataSourceRequest request)
        {
            List<CategoryInfo> cats = new List<CategoryInfo>();

            try
            {
                // The reference sources are refreshed before the category list is read, so each
                // grid read reflects their state at that moment.
                _settingsMngr.UpdateReferenceSources();
                cats = _settingsMngr.CategoryReferences.ToList();

                return Json(cats.ToDataSourceResult(request));
            }
            catch (Exception e)
            {
                // Because cats is assigned only after ToList completes, a failure in the refresh
                // or the listing returns an empty grid; the filled list comes back only when
                // ToDataSourceResult itself failed.
                _logger.Error(e, "Error getting list of data field categories.");

                // return what we have so far since we are just ignoring errors!
                return Json(cats.ToDataSourceResult(request));
            }
        }

        [AllowAnonymous]
        public PartialViewResult GetRefDataSourceDetails(int dataFieldCategoryID)
        {
            // The details partial shows the category's sources with ordering locked and no
            // specific data field selected.
            return PartialView("_CategoryReferenceDataSources", new CatRefDataSourcesViewModel()
            {
                DataFieldCategoryID = dataFieldCategoryID,
                IsOrderEditable = false,
                DataFieldDefID = null
            });
        }

        [AllowAnonymous]
        public JsonResult CategoryReferenceDataSources_Read([DataSourceRequest] DataSourceRequest request, int dataFieldCategoryID)
        {
            /*
             * Note - in all cases below the DataFieldDefID that is used for most things is the Latitude DataField for a pairing requirement category.  This
             * is needed in order to make the grid work correctly.
             */

            List<CatRefDataSourceViewModel> sources = new List<CatRefDataSourceViewModel>();
            // The category name is looked up before the try, so an exception from this lookup is
            // not caught by the handler below.
            string catName = ReferenceModel.Instance.DataFieldCategories[dataFieldCategoryID].Name;

            try
            {
                // get values for pairing requirement categories
                if (dataFieldCategoryID == 6)
                {
                    // Categories 6 and 7 read the same latitude/longitude pairs; here latitude is
                    // the row's own field and longitude fills the Other columns. UID is the parent
                    // message definition ID, so each row stands for one message definition's pair.
                    foreach(var latDataField in _deviceConfigRepo.GetOrderedLatLonCatRefDataSources())
                    {
                        // latitude vs longitude is distinguished by the naming provided above
                        sources.Add(new CatLatLonRefDataSourceViewModel()
                        {
                            UID = latDataField.ParentMessageDefID,
                            MessageDefId = latDataField.ParentMessageDefID,
                            DataFieldDefID = latDataField.LatitudeDataField.ID,
                            DataFieldCatID = dataFieldCategoryID,
                            CategoryName = catName,
                            SystemName = latDataField.LatitudeDataField.Name,
                            DisplayName = latDataField.LatitudeDataField.DisplayName,
                            ReferenceOrder = latDataField.LatitudeDataField.ReferenceOrderInCat,
                            IsCurrentCategoryRef = _dataSources.CategoryReferenceDataField[dataFieldCategoryID]?.ID == latDataField.LatitudeDataField.ID,
                            IsQAQCFaulted = _dataSources.FaultedMessageDefinitions.Contains(latDataField.ParentMessageDefID),
                            OtherDataFieldDefID = latDataField.LongitudeDataField.ID,
                            OtherSystemName = latDataField.LongitudeDataField.Name,
                            OtherDisplayName = latDataField.LongitudeDataField.DisplayName
                        });
                    }
                }
                // for category 7 we are going to actually grab longitude but it is related to latitude so may be confusing but we are showing the longitude rows and
                // then if user clicks into the longitude item we show the latitude and longitude message definitions
                else if (dataFieldCategoryID == 7)
                {
                    // Same pairs as category 6 with the roles swapped: the longitude field is the
                    // row's own field and the latitude field fills the Other columns.
                    foreach (var lonDataField in _deviceConfigRepo.GetOrderedLatLonCatRefDataSources())
                    {
                        // latitude vs longitude is distinguished by the naming provided above
                        sources.Add(new CatLatLonRefDataSourceViewModel()
                        {
                            UID = lonDataField.ParentMessageDefID,
                            MessageDefId = lonDataField.ParentMessageDefID,
                            DataFieldDefID = lonDataField.LongitudeDataField.ID,
                            DataFieldCatID = dataFieldCategoryID,
                            CategoryName = catName,
                            SystemName = lonDataField.LongitudeDataField.Name,
                            DisplayName = lonDataField.LongitudeDataField.DisplayName,
                            ReferenceOrder = lonDataField.LongitudeDataField.ReferenceOrderInCat,
                            IsCurrentCategoryRef = _dataSources.CategoryReferenceDataField[dataFieldCategoryID]?.ID == lonDataField.LongitudeDataField.ID,
                            IsQAQCFaulted = _dataSources.FaultedMessageDefinitions.Contains(lonDataField.ParentMessageDefID),
                            OtherDataFieldDefID = lonDataField.LatitudeDataField.ID,
                            OtherSystemName = lonDataField.LatitudeDataField.Name,
                            OtherDisplayName = lonDataField.LatitudeDataField.DisplayName
                        });
                    }
                }
                else
                {
                    // The owning message definition is found through the OwnedBy relationship; if
                    // none exists, FirstOrDefault returns null and the property access throws,
                    // which the catch turns into a grid of the rows built so far.
                    foreach (DataFieldDefinitionModel selRefDataField in _deviceConfigRepo.GetOrderedCatRefDataSources(dataFieldCategoryID))
                    {
                        ConfigModel selMsgDef = selRefDataField.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel;
                        // The current-reference flag is true only when the category has a
                        // reference field with this field's ID, since the null-conditional yields
                        // null, which never equals an ID; the faulted flag is keyed by the owning
                        // message definition's ID.
                        sources.Add(new CatRefDataSourceViewModel()
                        {
                            UID = selRefDataField.ID,
                            MessageDefId = selRefDataField.MessageDefId,
                            DataFieldDefID = selRefDataField.ID,
                            DataFieldCatID = dataFieldCategoryID,
                            CategoryName = catName,
                            SystemName = selRefDataField.Name,
                            DisplayName = selRefDataField.DisplayName,
                            ReferenceOrder = selRefDataField.ReferenceOrderInCat,
                            IsCurrentCategoryRef = _dataSources.CategoryReferenceDataField[dataFieldCategoryID]?.ID == selRefDataField.ID,
                            IsQAQCFaulted = _dataSources.FaultedMessageDefinitions.Contains(selMsgDef.ID)
                        });
                    }
                }

                // ToDataSourceResult applies the grid request's paging, sorting and filtering to
                // the collected rows.
                return Json(sources.ToDataSourceResult(request));
            }
            catch(Exception e)
            {
                _logger.Error(e, String.Format("Error generating list of reference data sources for Category {0}", dataFieldCategoryID));

                // return what we have so far since we are just ignoring errors!
                return Json(sources.ToDataSourceResult(request));
            }
        }

        /// <summary>
        /// Path.Combine throws for a null folder setting, and GetFullPath resolves a relative
        /// setting against the process's current directory.
        /// </summary>
        private string getEmailFolder()
        {
            // Builds an absolute path from the configured CALLAREL folder and the email subfolder name.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(_appSettings.GetApplicationSetting("DefaultCALLARELFolder"), DataDisseminationRepository.EMAIL_SUBFOLDER_NAME));
        }
    }
}
