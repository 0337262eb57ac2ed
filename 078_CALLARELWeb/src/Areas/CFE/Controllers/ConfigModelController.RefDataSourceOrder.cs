/*
 * Serves the editor for the order of reference data sources within a data field category, along
 * with helpers that choose the name shown for a config model. EditCatRefDataSourceOrder returns
 * the ordering partial view. CategoryReferenceDataSources_Read answers Kendo data source requests
 * with one row per field in a category. ReorderRefDataSources takes the new order and writes
 * zero-based positions into the working configuration held by _configRepository. Categories 6 and
 * 7 are handled as latitude/longitude pairs: rows carry both halves of a pair, and reordering one
 * half gives its partner the same position. State is serialized only when at least one position
 * actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;

using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Web.Models;

using NLog;
using CALLAREL.IdentityModels;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : Controller
    {
        /// <summary>
        /// Gets the partial view for the edit config model.  This helper function will set the view name in the
        /// view bag, as we use a generic .cshtml view for all config models.
        /// </summary>
        /// <param name="configModel"></param>
        /// <returns>return the EditConfigModel view with the configModel object</returns>
        private PartialViewResult getEditConfigModelPartial(ConfigModel configModel)
        {
            ViewBag.ViewName = getViewName(configModel);

            return PartialView("_EditConfigModel", configModel);
        }


        /// <summary>
        /// Uses the display name only when the current user has display names turned on and the
        /// model implements IDisplayNameObject; otherwise it uses Name. A null name in either
        /// branch becomes an empty string, so ViewBag.ViewName is never null.
        /// </summary>
        private string getViewName(ConfigModel configModel)
        {
            if (useDisplayNames() && configModel is IDisplayNameObject)
            {
                return (configModel as IDisplayNameObject).DisplayName ?? "";
            }
            else
            {
                return configModel.Name ?? "";
            }
        }

        /// <summary>
        /// Only carries the two IDs into the view model and marks the order as editable; nothing is
        /// loaded here.
        /// </summary>
        public PartialViewResult EditCatRefDataSourceOrder(int dataFieldCategoryID, Guid dataFieldDefID)
        {
            var catRefDataSourcesViewModel = new CatRefDataSourcesViewModel()
            {
                DataFieldCategoryID = dataFieldCategoryID,
                IsOrderEditable = true,
                DataFieldDefID = dataFieldDefID
            };

            return PartialView("_CategoryReferenceDataSources", catRefDataSourcesViewModel);
        }

        public JsonResult CategoryReferenceDataSources_Read([DataSourceRequest] DataSourceRequest request, int dataFieldCategoryID)
        {
            List<CatRefDataSourceViewModel> dataSources = new List<CatRefDataSourceViewModel>();
            // The category name is looked up outside the try block, so a failed lookup or cast
            // propagates out of the action instead of being logged below.
            string cateogoryName = ((RefModel)ReferenceModel.Instance.DataFieldCategories[dataFieldCategoryID]).Name;

            try
            {
                // Cases 6 and 7 build CatLatLonRefDataSourceViewModel rows from the same ordered
                // pairs, swapping which half fills the main fields and which fills the Other
                // fields. Their UID is the parent message definition's ID, while in the default
                // case UID is the field's own ID.
                switch (dataFieldCategoryID)
                {
                    // The row's own fields and ReferenceOrder come from the latitude field, and
                    // the Other fields come from the longitude field.
                    case 6: //latitude
                        foreach (var catDataFields in _configRepository.GetOrderedLatLonCatRefDataSources())
                        {
                            dataSources.Add(new CatLatLonRefDataSourceViewModel()
                                {
                                    UID = catDataFields.ParentMessageDefID,
                                    DataFieldDefID = catDataFields.LatitudeDataField.ID,
                                    DataFieldCatID = dataFieldCategoryID,
                                    CategoryName = cateogoryName,
                                    SystemName = catDataFields.LatitudeDataField.Name,
                                    DisplayName = catDataFields.LatitudeDataField.DisplayName,
                                    ReferenceOrder = catDataFields.LatitudeDataField.ReferenceOrderInCat,
                                    OtherDataFieldDefID = catDataFields.LongitudeDataField.ID,
                                    OtherSystemName = catDataFields.LongitudeDataField.Name,
                                    OtherDisplayName = catDataFields.LongitudeDataField.DisplayName
                                });
                        }
                        break;
                    // Mirror of case 6: the longitude field is primary, and the latitude field
                    // fills the Other fields.
                    case 7: //longitude
                        foreach (var catDataFields in _configRepository.GetOrderedLatLonCatRefDataSources())
                        {
                            dataSources.Add(new CatLatLonRefDataSourceViewModel()
                                {
                                    UID = catDataFields.ParentMessageDefID,
                                    DataFieldDefID = catDataFields.LongitudeDataField.ID,
                                    DataFieldCatID = dataFieldCategoryID,
                                    CategoryName = cateogoryName,
                                    SystemName = catDataFields.LongitudeDataField.Name,
                                    DisplayName = catDataFields.LongitudeDataField.DisplayName,
                                    ReferenceOrder = catDataFields.LongitudeDataField.ReferenceOrderInCat,
                                    OtherDataFieldDefID = catDataFields.LatitudeDataField.ID,
                                    OtherSystemName = catDataFields.LatitudeDataField.Name,
                                    OtherDisplayName = catDataFields.LatitudeDataField.DisplayName
                                });
                        }
                        break;
                    default:
                        foreach (var catDataField in _configRepository.GetOrderedCatRefDataSources(dataFieldCategoryID))
                        {
                            dataSources.Add(
                                new CatRefDataSourceViewModel()
                                {
                                    UID = catDataField.ID,
                                    DataFieldDefID = catDataField.ID,
                                    DataFieldCatID = dataFieldCategoryID,
                                    CategoryName = cateogoryName,
                                    SystemName = catDataField.Name,
                                    DisplayName = catDataField.DisplayName,
                                    ReferenceOrder = catDataField.ReferenceOrderInCat
                                });
                        }
                        break;
                }
                
                // ToDataSourceResult applies the request's paging, sorting and filtering to the
                // in-memory list.
                return Json(dataSources.ToDataSourceResult(request));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Error generating list of reference data sources for Category {0}", dataFieldCategoryID));
                // Returns whatever rows were added before the exception, so the caller may get a
                // partial list rather than an error.
                return Json(dataSources.ToDataSourceResult(request));
            }
        }

        /// <summary>
        /// Positions follow array order starting at 0; for example, IDs [a, b, c] get
        /// ReferenceOrderInCat 0, 1 and 2.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ReorderRefDataSources(int dataFieldCategoryID, Guid[] orderedDataFieldIDs)
        {
            try
            {
                List<ModifiedCatRefOrder> modifiedCatRefOrders = new List<ModifiedCatRefOrder>();
                int catRefOrder = 0;
                foreach (var orderedDataFieldID in orderedDataFieldIDs)
                {
                    DataFieldDefinitionModel dataField = (((DeviceConfigurationModel)_configRepository.WorkingDeviceConfiguration).ConfigModels[orderedDataFieldID]) as DataFieldDefinitionModel;
                    // A field whose category differs from dataFieldCategoryID is only logged; the
                    // loop still assigns it the current position.
                    if (((RefModel)dataField.Category.SelectedRefModel).ID != dataFieldCategoryID)
                    {
                        _logger.Error(string.Format("A data field sent has the wrong category.  Data Field will not be ordered in the category:  DataFieldDefinitionID {0}, Category Sent {1}", dataField.ID, dataFieldCategoryID));
                    }
                    // Only fields whose order really changes are edited and reported, so the
                    // response lists just the changed fields.
                    if (dataField.ReferenceOrderInCat != catRefOrder)
                    {
                        dataField.ReferenceOrderInCat = catRefOrder;
                        _configRepository.EditWorkingConfigModel(dataField);
                        modifiedCatRefOrders.Add(new ModifiedCatRefOrder() { DataFieldDefID = dataField.ID, CatRefOrder = catRefOrder }); ;
                    }

                    // For category 6, finds the message that owns the field through its OwnedBy
                    // relationship, then the category 7 field in that message, and gives it the
                    // same position so both halves of the pair keep matching order. If either
                    // lookup finds nothing, the resulting exception is caught below.
                    if (dataFieldCategoryID == 6)
                    {
                        //need to set the order on the paired data fields as well
                        DataFieldDefinitionModel dataFieldToOrder = (dataField.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as MessageDefinitionModel).DataFieldDefinitions.First(d => ((RefModel)d.Category.SelectedRefModel).ID == 7);
                        if (dataFieldToOrder.ReferenceOrderInCat != catRefOrder) //wrapping in a check to see if it's different before edit
                        {
                            dataFieldToOrder.ReferenceOrderInCat = catRefOrder;
                            _configRepository.EditWorkingConfigModel(dataFieldToOrder);
                            modifiedCatRefOrders.Add(new ModifiedCatRefOrder() { DataFieldDefID = dataFieldToOrder.ID, CatRefOrder = catRefOrder }); ;
                        }
                    }
                    else if (dataFieldCategoryID == 7)
                    {
                        //need to set the order on the paired data fields as well
                        DataFieldDefinitionModel dataFieldToOrder = (dataField.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as MessageDefinitionModel).DataFieldDefinitions.First(d => ((RefModel)d.Category.SelectedRefModel).ID == 6);
                        if (dataFieldToOrder.ReferenceOrderInCat != catRefOrder)//wrapping in a check to see if it's different before edit happens
                        {
                            dataFieldToOrder.ReferenceOrderInCat = catRefOrder;
                            _configRepository.EditWorkingConfigModel(dataFieldToOrder);
                            modifiedCatRefOrders.Add(new ModifiedCatRefOrder() { DataFieldDefID = dataFieldToOrder.ID, CatRefOrder = catRefOrder }); ;
                        }
                    }
                    // Advances once per submitted ID, including IDs that were logged as being in
                    // the wrong category.
                    catRefOrder++;
                }

                // Persists the working state only when at least one field's order changed.
                if (modifiedCatRefOrders.Any())
                    _configRepository.SerializeState();

                // Data is the list of ModifiedCatRefOrder entries, each holding a field ID and its
                // new position.
                return Json(new { Data = modifiedCatRefOrders }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Error reordering Reference Data Source Data Fields in Category {0}", dataFieldCategoryID));
                // Edits already applied before the exception remain in the working configuration,
                // but SerializeState is not reached when the loop throws.
                return Json(new { Error = "An error was encountered:  " + ex.Message, Success = false}, JsonRequestBehavior.AllowGet);
            }
        }

        #region For Use With Display Names

        /// <summary>
        /// The setting is stored per user, keyed by the user's GUID; a user with no entry is
        /// treated as not using display names.
        /// </summary>
        private bool useDisplayNames()
        {
            bool useDN;
            if (_configRepository.UseDisplayNames.TryGetValue(User.Identity.GetUserIdAsGuid(), out useDN))
            {
                //if _configRepository.UseDisplayNames contains the value, return useDN
                return useDN;
            }

            //if the value isn't there, return false
            return false;
        }
        #endregion
    }
}
