/*
 * These controller actions return the JSON lists behind a calculation-function editor. They cover
 * the available functions, timespan unit choices, a chosen function's plain arguments and
 * data-field parameters, and the base data fields a parameter may bind to. Reference data is read
 * from ReferenceModel.Instance on each call. Data fields and derived message references come from
 * the working device configuration held by _configRepository. GetDataFields sets the units filter
 * and then delegates to GetDataFieldsList, and the Kendo grid actions pass their results through
 * ToDataSourceResult so the request's paging, sorting and filtering are applied.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CustomAttributes;
using CALLAREL.Web.Areas.CFE.Models;
using CALLAREL.Web.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.CFE.Controllers
{
    public partial class ConfigModelController : System.Web.Mvc.Controller
    {
        /// <summary>
        /// Get the derived message definitions that reference the data field being passed in.
        /// </summary>
        /// <param name="dataFieldDef"></param>
        /// <returns></returns>
        private Dictionary<Guid, string> getBaseDataFieldReferences(DataFieldDefinitionModel dataFieldDef)
        {
            Dictionary<Guid, string> retVals = new Dictionary<Guid, string>();
            // Only DerivedMessageDefModel entries are scanned; other config models can never
            // appear in the result even if they hold an Owner relationship to the field.
            foreach (var confModel in _configRepository.WorkingDeviceConfiguration.ConfigModels.Values.Where(m => m is DerivedMessageDefModel)) // get all configs with relationships
            {
                // A derived message qualifies when at least one of its Owner relationships points
                // at a model whose ID equals the data field's ID.
                if (confModel.Relationships.FirstOrDefault(r => r.Type == RelationshipType.Owner && (r.RelatedConfigModel?.ID).Equals(dataFieldDef.ID)) != null) // find a relationship that has our data field as the owner
                {
                    // The guard keeps Dictionary.Add from throwing ArgumentException if a second
                    // model with the same ID is found; the first name stored wins.
                    if (!retVals.ContainsKey(confModel.ID))
                    {
                        retVals.Add(confModel.ID, getViewName(confModel));
                    }
                }
            }

            return retVals;
        }

        public JsonResult GetCalculationFunctions()
        {
            // The dictionary keys are dropped, so the client receives only the function models, in
            // the dictionary's enumeration order.
            ReferenceModel model = ReferenceModel.Instance;

            List<CalculationFunctionModel> list = new List<CalculationFunctionModel>();
            foreach (KeyValuePair<int, CalculationFunctionModel> keyValuePair in model.CalculationFunctions)
            {
                list.Add(keyValuePair.Value);
            }
            JsonResult result = this.Json(list, JsonRequestBehavior.AllowGet);
            return result;
        }

        /// <summary>
        /// Gets the timespan units.
        /// </summary>
        /// <param name="isTimespan">If set to <c>true</c> [is timespan].</param>
        /// <returns></returns>
        public ActionResult GetTimespanUnits(bool isTimespan)
        {
            var referenceModel = ReferenceModel.Instance;

            // Nothing is built when the field is not a timespan, and MVC sends an empty response
            // for the null result.
            if (!isTimespan) return null;


            var returnList = new List<ArgumentModel>();
            // Unit names are lowercased before the lookup, so a unit named "Hour" or "HOUR" still
            // matches "hour"; each match is sent with its ID as the value and its symbol as the
            // display text.
            string[] unitsNames = new[] { "hour", "minute", "second" };
            foreach (var units in referenceModel.Units.Where(u => unitsNames.Contains(u.Value.Name.ToLower())).ToList())
            {
                ArgumentModel arg = new ArgumentModel
                {
                    Value = units.Value.ID.ToString(),
                    Text = units.Value.Symbol
                };
                returnList.Add(arg);
            }

            return this.Json(returnList, JsonRequestBehavior.AllowGet);

        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetCalculationArguments([DataSourceRequest]DataSourceRequest request, int functionId)
        {
            ReferenceModel model = ReferenceModel.Instance;

            List<CalculationFunctionArgumentModel> list = new List<CalculationFunctionArgumentModel>();
            // Only non-data-field parameters of the requested function are taken, sorted by
            // ParameterPosition; data-field parameters are served separately by
            // GetCalculationParameters.
            foreach (KeyValuePair<int, CalculationFunctionParameterModel> functionParameter in (from p in model.CalculationFunctionParameters
                                                                                                where p.Value.CalculationFunction.ID.Equals(functionId) && !p.Value.IsDataField
                                                                                                orderby p.Value.ParameterPosition
                                                                                                select p).ToDictionary(x => x.Key, x => x.Value).ToList())
            {
                // The default units are the first unit whose UnitsType matches the parameter's.
                // Every such units type needs at least one unit, because otherwise the default
                // pair has a null Value and reading its ID throws.
                KeyValuePair<int, UnitsModel> keyValuePair = model.Units.FirstOrDefault((KeyValuePair<int, UnitsModel> u) => u.Value.UnitsType.ID == functionParameter.Value.UnitsType.ID);
                CalculationFunctionArgumentModel item = new CalculationFunctionArgumentModel
                {
                    FunctionParameterName = functionParameter.Value.ParameterName,
                    CalcFunctionArgumentID = Guid.NewGuid(),
                    FunctionParameter = functionParameter.Value,
                    FunctionParameterIsDataField = functionParameter.Value.IsDataField,
                    FunctionParameterUnitsId = keyValuePair.Value.ID,
                    Units = keyValuePair.Value
                };
                list.Add(item);
            }
            return this.Json(list.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult GetCalculationParameters([DataSourceRequest]DataSourceRequest request, int functionId)
        {
            ReferenceModel model = ReferenceModel.Instance;
            // An unknown functionId yields the default pair with a null Value, which skips the
            // block and returns an empty grid result.
            KeyValuePair<int, CalculationFunctionModel> keyValuePair = model.CalculationFunctions.FirstOrDefault(f => f.Key == functionId);
            List<CalculationParameterModel> list = new List<CalculationParameterModel>();

            if (keyValuePair.Value != null)
            {
                int calcFunctionCatId = keyValuePair.Value.CalculationFunctionCategory.ID;
                // This is the complement of the argument query: only parameters flagged
                // IsDataField, ordered by ParameterPosition.
                List<KeyValuePair<int, CalculationFunctionParameterModel>> calcParams = (from p in model.CalculationFunctionParameters
                                                                      where p.Value.CalculationFunction.ID.Equals(functionId) && p.Value.IsDataField
                                                                      orderby p.Value.ParameterPosition
                                                                      select p).ToDictionary(x => x.Key, x => x.Value).ToList();

                // Category 2 shifts data field positions by two and every other category by one.
                // For example, ParameterPosition 0 becomes DataFieldPosition 2 in category 2 and 1
                // otherwise.
                short rowOffset = (short)(calcFunctionCatId == 2 ? 2 : 1);

                foreach (var functionParameter in calcParams)
                {
                    CalculationParameterModel calculationParameterModel = new CalculationParameterModel
                    {
                        ParameterName = functionParameter.Value.Name,
                        IsSeries = functionParameter.Value.IsSeries,
                        ParameterDisplayName = functionParameter.Value.ParameterDisplayName,
                        FunctionParameterId = new int?(functionParameter.Value.ID),
                        ParameterPosition = new int?((int)functionParameter.Value.ParameterPosition),
                        DataFieldPosition = (short)(functionParameter.Value.ParameterPosition + rowOffset),
                        UnitsTypeName = functionParameter.Value.UnitsType.Name,
                        UnitsTypeId = functionParameter.Value.UnitsType.ID,
                        BaseFieldDisplayName = "Select...",
                        UnitsSymbol = string.Empty,
                        DataFieldCategoryID = functionParameter.Value.DataFieldCategoryID
                    };
                    list.Add(calculationParameterModel);
                }
            }
            // The offset is the same for every row, so ordering by DataFieldPosition keeps the
            // ParameterPosition order.
            return this.Json((from c in list
                              orderby c.DataFieldPosition
                              select c).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        private List<DataFieldDefinitionModelViewModel> GetDataFieldsList(int functionCategoryId, string unitsTypeName, int? dataFieldCategoryID)
        {
            List<DataFieldDefinitionModelViewModel> retModel = new List<DataFieldDefinitionModelViewModel>();

            WorkingConfigurationModel config = _configRepository.WorkingDeviceConfiguration;

            // The display-name setting is read once and passed to each view model instead of being
            // re-read per field.
            bool useDisplayNamesForCfeIdent = useDisplayNames();
            foreach (SensorInterfaceModel sensInterface in config.TopLevelModels.Where(m => m is SensorInterfaceModel).Cast<SensorInterfaceModel>().ToList())
            {
                foreach (MessageDefinitionModel msgModel in sensInterface.MessageDefinitions)
                {
                    // Disabled message definitions contribute no fields at all.
                    if (!msgModel.IsEnabled)
                    {
                        continue;
                    }

                    // Fields must be eligible base fields outside the category named "Time". That
                    // category is looked up with First, which throws if no category has that name,
                    // and only while there are fields to test.
                    List<DataFieldDefinitionModelViewModel> dataFields = msgModel.DataFieldDefinitions
                        .Where(dfDef => dfDef.IsEligibleBaseDataField && dfDef.Category.SelectedRefModel.ID != ReferenceModel.Instance.DataFieldCategories.First(c => c.Value.Name == "Time").Key)
                        .Select(param => new DataFieldDefinitionModelViewModel(param, useDisplayNamesForCfeIdent)).ToList();

                    // A null category ID means no category filter; otherwise only fields of
                    // exactly that category remain.
                    if (dataFieldCategoryID.HasValue)
                    {
                        dataFields = dataFields.Where(f => f.DataFieldCategoryId == dataFieldCategoryID).ToList();
                    }

                    // An empty or null units type name, "None" or "Other" disables units matching.
                    // Any other name keeps only fields whose UnitsTypeName equals it exactly,
                    // including case.
                    List<DataFieldDefinitionModelViewModel> dataFieldByType = string.IsNullOrEmpty(unitsTypeName) || unitsTypeName == "None" || unitsTypeName == "Other" ? dataFields : dataFields.Where(f => f.UnitsTypeName == unitsTypeName).ToList();
                    foreach (DataFieldDefinitionModelViewModel dataFieldDefinition in dataFieldByType)
                    {
                        // The same field may be reached through more than one message, so fields
                        // are de-duplicated by Id, keeping the first one seen; the check scans the
                        // whole list, so cost grows with the square of the field count.
                        if (retModel.All(d => d.Id != dataFieldDefinition.Id))
                        {
                            retModel.Add(dataFieldDefinition);
                        }
                    }
                }
            }

            return retModel;
        }

        public JsonResult GetDataFields(int functionCategoryId, string unitsTypeName, int functionId, int? dataFieldCategoryID)
        {
            // The function matches one of eight listed names, such as Average or Min. Each check
            // re-enumerates the reference dictionary.
            if (ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "LinearEquation").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "Average").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "StandardDeviation").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "Kurtosis").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "Skewness").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "PearsonCorrelation").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "Min").Any(a => a.Key == functionId) ||
                ReferenceModel.Instance.CalculationFunctions.Where(c => c.Value.FunctionName == "Max").Any(a => a.Key == functionId)
                )
            {
                // Forcing "None" makes GetDataFieldsList skip units matching, so these functions
                // are offered every eligible field whatever its units type.
                unitsTypeName = "None";
            }

            List<DataFieldDefinitionModelViewModel> results = GetDataFieldsList(functionCategoryId, unitsTypeName, dataFieldCategoryID);

            // Results are sorted by DisplayName, which replaces the traversal order from
            // GetDataFieldsList.
            return this.Json((from d in results
                              orderby d.DisplayName
                              select d).ToList(), JsonRequestBehavior.AllowGet);
        }
    }
}
