/*
 * Serves the Kendo grid endpoints that read and edit three child collections of config models in
 * the repository's working device configuration: code translations of delimited data fields, label
 * extenders of NMEA message definitions, and tests of physical devices. Each Read looks the parent
 * up by id, projects its children into view models carrying that id as ParentID, and returns a
 * DataSourceResult. Create, Update and Destroy later find the parent again through that ParentID.
 * They either change a copied list or the matching child, then pass the parent to
 * EditWorkingConfigModel and call SerializeState. Helpers at the top pick an installation out of a
 * model's relationships or installation history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using NLog;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEViewModels;
using CALLAREL.CustomAttributes;
using CALLAREL.SignalR;
using CALLAREL.TemplateConverterManager;
using CALLAREL.TemplateManagerModel;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        #region Utility Functions

        /// <summary>
        /// Takes the view name of the first CurrentInstallation relationship's related model, as
        /// built by getViewName. With no such relationship it returns the literal text "Not
        /// Installed".
        /// </summary>
        private string getInstModelText(ConfigModel parentModel)
        {
            // We can only be installed in one place at a time, so look for the first installation
            // relationship and use the related config model.
            var firstInstall = parentModel.Relationships.FirstOrDefault(r => r.Type == RelationshipType.CurrentInstallation);
            return firstInstall != null ? getViewName(firstInstall.RelatedConfigModel) : "Not Installed";
        }

        private DeviceInstallationModel getLatestInstallation(IInstallableConfigModel installableModel)
        {
            // Picks the entry with the greatest InstallationDate. OrderByDescending is a stable
            // sort, so among equal dates the one earliest in the history wins. An empty history
            // yields null.
            return installableModel.InstallationHistory.OrderByDescending(i => i.InstallationDate).FirstOrDefault();
        }

        private DeviceInstallationModel getCurrentInstallation(IInstallableConfigModel installableModel)
        {
            // Takes the first entry with no RemovalDate, in history order rather than by date. It
            // yields null when every entry has been removed or the history is empty.
            return installableModel.InstallationHistory.FirstOrDefault(i => !i.RemovalDate.HasValue);
        }
        #endregion

        #region Code Translations (DelimitedDataFieldDefModels ONLY)

        /// <summary>
        /// Only answers for DelimitedDataFieldDefModel parents: for any other model type the `as`
        /// cast gives null and the grid receives an empty object instead of a result.
        /// </summary>
        public JsonResult CodeTranslations_Read([DataSourceRequest]DataSourceRequest request, Guid id)
        {
            var delimField = _configRepository.WorkingDeviceConfiguration.ConfigModels[id] as DelimitedDataFieldDefModel;
            if (delimField == null)
            {
                return Json(new { }, JsonRequestBehavior.AllowGet);
            }
            IEnumerable<CodeTranslationViewModel> translations = null;
            // A parent with no translation collection yields JSON null rather than an empty
            // DataSourceResult.
            if (delimField.DelimitedDataFieldCodeTranslations != null)
            {
                translations = delimField.DelimitedDataFieldCodeTranslations
                    .Select(t => new CodeTranslationViewModel
                    {
                        CodeTranslationID = t.CodeTranslationID,
                        CodeValue = t.CodeValue,
                        Translation = t.Translation,
                        ParentID = id
                    });
            }
            // The CodeValue order is applied before Kendo's own paging and sorting. It is what the
            // grid sees when the request carries no sort of its own.
            return Json(translations == null ? null : translations.OrderBy(t => t.CodeValue).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult CodeTranslations_Create([DataSourceRequest]DataSourceRequest request, CodeTranslationViewModel trans)
        {
            // The ID is filled in before the ModelState check. The row echoed back to the grid
            // therefore always carries an ID, even when validation fails and nothing is stored.
            if (trans.CodeTranslationID == Guid.Empty)
            {
                trans.CodeTranslationID = Guid.NewGuid();
            }
            // ParentID is the id that CodeTranslations_Read stamped on each row, so it names the
            // field whose grid is being edited.
            var delimField = _configRepository.WorkingDeviceConfiguration.ConfigModels[trans.ParentID] as DelimitedDataFieldDefModel;

            if (ModelState.IsValid)
            {
                var newTrans = new DelimitedDataFieldCodeTranslationModel
                {
                    CodeTranslationID = trans.CodeTranslationID,
                    CodeValue = trans.CodeValue,
                    Translation = trans.Translation
                };
                // The existing collection is copied into a new list, or a fresh list is started
                // when it is null. The new item is added to that list, and the property is
                // reassigned so the parent holds the new collection before it is handed to the
                // repository.
                var editTrans = delimField.DelimitedDataFieldCodeTranslations == null
                    ? new List<DelimitedDataFieldCodeTranslationModel>()
                    : delimField.DelimitedDataFieldCodeTranslations.ToList();

                editTrans.Add(newTrans);
                delimField.DelimitedDataFieldCodeTranslations = editTrans;
                _configRepository.EditWorkingConfigModel(delimField);
            }
            // Runs whether or not validation passed. An invalid row persists the unchanged state
            // and its errors go back through ModelState.
            _configRepository.SerializeState();
            // Wraps the single row with the ModelState errors, in the shape the Kendo grid
            // expects, so it can show validation messages beside the row.
            return Json(new[] { trans }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult CodeTranslations_Update([DataSourceRequest]DataSourceRequest request, CodeTranslationViewModel trans)
        {
            var editField = _configRepository.WorkingDeviceConfiguration.ConfigModels[trans.ParentID] as DelimitedDataFieldDefModel;
            if (ModelState.IsValid)
            {
                // The matching child is changed in place rather than replaced. First throws
                // InvalidOperationException when no child has this ID, and nothing here catches
                // it.
                var editTrans = editField.DelimitedDataFieldCodeTranslations.First(t => t.CodeTranslationID == trans.CodeTranslationID);
                editTrans.CodeValue = trans.CodeValue;
                editTrans.Translation = trans.Translation;
                _configRepository.EditWorkingConfigModel(editField);
            }
            _configRepository.SerializeState();
            return Json(new[] { trans }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult CodeTranslations_Destroy([DataSourceRequest]DataSourceRequest request, CodeTranslationViewModel trans)
        {
            var editField = _configRepository.WorkingDeviceConfiguration.ConfigModels[trans.ParentID] as DelimitedDataFieldDefModel;
            // Destroy does no ModelState check. It finds the child by ID, removes that same object
            // from a copied list, and assigns the list back to the parent.
            var deleteTrans = editField.DelimitedDataFieldCodeTranslations.First(t => t.CodeTranslationID == trans.CodeTranslationID);
            var editTrans = editField.DelimitedDataFieldCodeTranslations.ToList();
            editTrans.Remove(deleteTrans);
            editField.DelimitedDataFieldCodeTranslations = editTrans;
            _configRepository.EditWorkingConfigModel(editField);
            _configRepository.SerializeState();
            // An empty object is the whole response; the grid has already dropped the row on its
            // side.
            return Json(new { });
        }

        #endregion

        #region Label Extenders (NmeaMessageDefModels ONLY)

        /// <summary>
        /// Same pattern as CodeTranslations_Read, but for NmeaMessageDefModel parents and without a
        /// default sort, so extenders come back in their stored order.
        /// </summary>
        public JsonResult LabelExtenders_Read([DataSourceRequest]DataSourceRequest request, Guid id)
        {
            var nmeaDef = _configRepository.WorkingDeviceConfiguration.ConfigModels[id] as NmeaMessageDefModel;
            if (nmeaDef == null)
            {
                return Json(new { }, JsonRequestBehavior.AllowGet);
            }
            IEnumerable<LabelExtenderViewModel> extenders = null;
            if (nmeaDef.LabelExtenders != null)
            {
                extenders = nmeaDef.LabelExtenders.Select(x => new LabelExtenderViewModel
                {
                    LabelExtenderID = x.LabelExtenderID,
                    FieldPosition = x.FieldPosition,
                    ExpectedValue = x.ExpectedValue,
                    ParentID = id
                })
                    ;
            }
            // A null LabelExtenders collection yields JSON null, as in the translation grid.
            return Json(extenders == null ? null : extenders.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult LabelExtenders_Create([DataSourceRequest]DataSourceRequest request, LabelExtenderViewModel extender)
        {
            // The ID is assigned before validation so the echoed row always carries one.
            if (extender.LabelExtenderID == Guid.Empty)
            {
                extender.LabelExtenderID = Guid.NewGuid();
            }
            var nmeaDef = _configRepository.WorkingDeviceConfiguration.ConfigModels[extender.ParentID] as NmeaMessageDefModel;

            if (ModelState.IsValid)
            {
                var newExt = new LabelExtenderModel
                {
                    LabelExtenderID = extender.LabelExtenderID,
                    FieldPosition = extender.FieldPosition,
                    ExpectedValue = extender.ExpectedValue
                };
                // Copy, add, reassign: the new extender is appended to a copy of the current list
                // (or to a new list when there is none) and the copy becomes the parent's
                // collection.
                var editExt = nmeaDef.LabelExtenders == null
                    ? new List<LabelExtenderModel>()
                    : nmeaDef.LabelExtenders.ToList();

                editExt.Add(newExt);
                nmeaDef.LabelExtenders = editExt;
                _configRepository.EditWorkingConfigModel(nmeaDef);
            }
            // Persisted even when ModelState is invalid and no extender was added.
            _configRepository.SerializeState();
            return Json(new[] { extender }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult LabelExtenders_Update([DataSourceRequest]DataSourceRequest request, LabelExtenderViewModel extender)
        {
            var nmeaDef = _configRepository.WorkingDeviceConfiguration.ConfigModels[extender.ParentID] as NmeaMessageDefModel;
            if (ModelState.IsValid)
            {
                // Edits the stored extender object directly; First throws if the ID is not
                // present.
                var editExt = nmeaDef.LabelExtenders.First(x => x.LabelExtenderID == extender.LabelExtenderID);
                editExt.FieldPosition = extender.FieldPosition;
                editExt.ExpectedValue = extender.ExpectedValue;
                _configRepository.EditWorkingConfigModel(nmeaDef);
            }
            _configRepository.SerializeState();
            return Json(new[] { extender }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult LabelExtenders_Destroy([DataSourceRequest]DataSourceRequest request, LabelExtenderViewModel extender)
        {
            var nmeaDef = _configRepository.WorkingDeviceConfiguration.ConfigModels[extender.ParentID] as NmeaMessageDefModel;
            // Locates the extender by ID, then removes that object from a copy of the list, which
            // replaces the parent's collection.
            var deleteExt = nmeaDef.LabelExtenders.First(x => x.LabelExtenderID == extender.LabelExtenderID);
            var editExt = nmeaDef.LabelExtenders.ToList();
            editExt.Remove(deleteExt);
            nmeaDef.LabelExtenders = editExt;
            _configRepository.EditWorkingConfigModel(nmeaDef);
            _configRepository.SerializeState();
            return Json(new { });
        }

        [HttpPost]
        public JsonResult DeleteAllExtenders(Guid parentID)
        {
            try
            {
                // Unlike the grid actions, this looks the parent up through GetWorkingConfigModel
                // and checks its type with a pattern match.
                var labelDef = _configRepository.GetWorkingConfigModel(parentID);
                if (!(labelDef is NmeaMessageDefModel nmeaLabelDef))
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                // Clearing goes through a copied list that is assigned back, matching how the
                // other actions replace the collection instead of mutating it. A null collection
                // makes ToList throw, which the catch below reports.
                var extenderList = nmeaLabelDef.LabelExtenders.ToList();
                extenderList.Clear();
                nmeaLabelDef.LabelExtenders = extenderList;
                // labelDef and nmeaLabelDef are the same object, so the cleared collection is what
                // the repository receives.
                _configRepository.EditWorkingConfigModel(labelDef);
                _configRepository.SerializeState();

                // Success is signalled by an empty object. The client can tell failure apart only
                // by the Message and Success fields in the catch branch.
                return Json(new { }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The exception is logged with the parent ID, and its message is also returned to
                // the caller with Success set to false.
                _logger.Error(ex, "Error clearing label extenders for NmeaMessageDefModel {0} for Edit.", parentID.ToString());
                return Json(new { Message = "An error was encountered:  " + ex.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        #endregion

        #region Device Tests

        /// <summary>
        /// Called by the Kendo grid on EditPhysicalDevice.cshtml. Reads all DeviceTest (tests) for the PhysicalDevice 
        /// with the given ID and returns them in a Json object for display in the grid.
        /// </summary>
        /// <param name="request">Required by Kendo grid - includes data to sort and limit the result.</param>
        /// <param name="id">ID of the parent PhysicalDevice</param>
        /// <returns>List of tests for the PhysicalDevice with the given ID.</returns>
        public JsonResult EditTests_Read([DataSourceRequest]DataSourceRequest request, Guid id)
        {
            // Any model that is not a PhysicalDeviceModel gives an empty object instead of grid
            // data.
            var physDevice = _configRepository.WorkingDeviceConfiguration.ConfigModels[id] as PhysicalDeviceModel;
            if (physDevice == null)
            {
                return Json(new { }, JsonRequestBehavior.AllowGet);
            }
            // Tests are ordered newest first before Kendo applies the request's paging, so the
            // first page shows the most recent tests.
            var tests = physDevice.PhysicalDeviceTests.OrderByDescending(t => t.TestDate).Select(t => new DeviceTestViewModel
            {
                PhysicalDeviceTestID = t.PhysicalDeviceTestID,
                TestDate = t.TestDate,
                Tester = t.Tester,
                TestResults = t.TestResults,
                ParentID = id
            });
            return Json(tests.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditTests_Create([DataSourceRequest]DataSourceRequest request, DeviceTestViewModel test)
        {
            // A fresh ID is assigned before validation so the echoed row can be tracked by the
            // grid.
            if (test.PhysicalDeviceTestID == Guid.Empty)
            {
                test.PhysicalDeviceTestID = Guid.NewGuid();
            }
            var editDevice = _configRepository.WorkingDeviceConfiguration.ConfigModels[test.ParentID] as PhysicalDeviceModel;
            if (ModelState.IsValid)
            {
                var newTest = new PhysicalDeviceTestModel
                {
                    PhysicalDeviceTestID = test.PhysicalDeviceTestID,
                    TestDate = test.TestDate,
                    Tester = test.Tester,
                    TestResults = test.TestResults
                };
                // The test list is copied, or started empty when null; the new test is appended
                // and the copy is assigned back to the device.
                var editTests = editDevice.PhysicalDeviceTests == null
                    ? new List<PhysicalDeviceTestModel>()
                    : editDevice.PhysicalDeviceTests.ToList();

                editTests.Add(newTest);
                editDevice.PhysicalDeviceTests = editTests;
                _configRepository.EditWorkingConfigModel(editDevice);
            }
            // Runs even when validation failed, persisting the unchanged state.
            _configRepository.SerializeState();
            return Json(new[] { test }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditTests_Update([DataSourceRequest]DataSourceRequest request, DeviceTestViewModel test)
        {
            var editDevice = _configRepository.WorkingDeviceConfiguration.ConfigModels[test.ParentID] as PhysicalDeviceModel;
            if (ModelState.IsValid)
            {
                // Updates the stored test in place. First throws if no test has that ID.
                var editTest = editDevice.PhysicalDeviceTests.First(t => t.PhysicalDeviceTestID == test.PhysicalDeviceTestID);
                editTest.TestDate = test.TestDate;
                editTest.Tester = test.Tester;
                editTest.TestResults = test.TestResults;
                _configRepository.EditWorkingConfigModel(editDevice);
            }
            _configRepository.SerializeState();
            return Json(new[] { test }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult EditTests_Destroy([DataSourceRequest]DataSourceRequest request, DeviceTestViewModel test)
        {
            var editDevice = _configRepository.WorkingDeviceConfiguration.ConfigModels[test.ParentID] as PhysicalDeviceModel;
            // Removes by finding the test object, then dropping it from a copied list that
            // replaces the device's collection. There is no ModelState check.
            var deleteTest = editDevice.PhysicalDeviceTests.First(t => t.PhysicalDeviceTestID == test.PhysicalDeviceTestID);
            var editTests = editDevice.PhysicalDeviceTests.ToList();
            editTests.Remove(deleteTest);
            editDevice.PhysicalDeviceTests = editTests;
            _configRepository.EditWorkingConfigModel(editDevice);
            _configRepository.SerializeState();
            return Json(new { });
        }

        /// <summary>
        /// Returns the newest test of a physical device as a flat object for display. Any other
        /// model type, or a device with no tests, gives an empty object.
        /// </summary>
        public JsonResult GetLatestTest(Guid physicalDeviceID)
        {
            try
            {
                // The type check happens before the cast below, so a non-device model returns
                // early instead of reaching the null cast.
                if (!(_configRepository.WorkingDeviceConfiguration.ConfigModels[physicalDeviceID] is PhysicalDeviceModel))
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                var physicalDevice = _configRepository.WorkingDeviceConfiguration.ConfigModels[physicalDeviceID] as PhysicalDeviceModel;
                // Newest by TestDate; on equal dates the stable sort keeps the first in stored
                // order.
                var latestTest = physicalDevice.PhysicalDeviceTests
                    .OrderByDescending(t => t.TestDate).FirstOrDefault();
                if (latestTest == null)
                {
                    return Json(new { }, JsonRequestBehavior.AllowGet);
                }

                return Json(new
                {
                    TestDate = latestTest.TestDate.ToString("u", CultureInfo.CurrentCulture),
                    latestTest.Tester,
                    latestTest.TestResults
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Lookup or formatting failures are logged with the device ID and returned as a
                // message with Success set to false.
                _logger.Error(ex, "Error getting the latest test for Physical Device {0}.", physicalDeviceID);
                return Json(new { Message = "An error was encountered:  " + ex.Message, Success = false }, JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

    }
}
