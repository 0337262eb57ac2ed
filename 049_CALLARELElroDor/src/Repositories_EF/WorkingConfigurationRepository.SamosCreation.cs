using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        private void createNewSamosObjects(ref List<SamosDerivedInterfaceModel> samosInterfaces, IList<DataFieldDefinitionModel> datafieldsOfInterest, ref List<ConfigModel> addedSamos)
        {

            // Duplicate IDs are collapsed with GroupBy and First before ToDictionary, which would
            // otherwise throw on a repeated key. Base fields are included and vector (category 2)
            // messages are left out of this lookup.
            var samosDFs = getDerivedDatafieldsUsedInSamos(samosInterfaces, true, false).GroupBy(d => d.ID).ToDictionary(g => g.Key, g => g.First());
            // Only fields whose ID is absent from that lookup get new objects. ToList takes a
            // snapshot so the loop works over a fixed copy of the input.
            foreach (var item in datafieldsOfInterest.ToList().Where(f => !samosDFs.ContainsKey(f.ID)))
            {
                var samosInterface = new SamosDerivedInterfaceModel()
                {
                    Description = $"SAMOS Interface - Auto Generated to compute 60 second average of '{item.DisplayName}' (Datafield ID: {item.ID.ToString()})",
                    ID = Guid.NewGuid(),
                    Keywords = "SAMOS Derived Average Device",
                    ShipID = item.ShipID,
                    IsEquation = false,
                    DisplayOrder = (short)(WorkingDeviceConfiguration.TopLevelModels.Count(t => t is SensorInterfaceModel) + 1)
                };
                // The device is registered before its message is created, and the message is built
                // from it in the next step.
                AddWorkingConfigModel(samosInterface);
                // addedSamos is mutated in place.
                addedSamos.Add(samosInterface);

                var derivedMessageDef = AddDerivedMessageDef(samosInterface);
                derivedMessageDef.Comment = $"AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!";
                derivedMessageDef.Description = $"SAMOS Message - Auto Generated to compute 60 second average of '{item.DisplayName}' (Datafield ID: {item.ID})";
                derivedMessageDef.Keywords = "SAMOS Derived Average Message";
                derivedMessageDef.ShipID = item.ShipID;
                derivedMessageDef.IsLogged = true;
                derivedMessageDef.IsSamos = true;
                derivedMessageDef.LogFolderPath = "SAMOS";
                derivedMessageDef.SentenceLabel = Reference.SentenceLabels[2];
                derivedMessageDef.TerminationCharacter = Reference.AsciiCharacters[10];

                // This is a hard cast, so Units.SelectedRefModel must hold a UnitsModel. Units
                // type ID 2 selects the PolarAverage function with category 4 and function 3.
                if (((UnitsModel)item.Units.SelectedRefModel).UnitsType.ID == 2)
                {
                    derivedMessageDef.CalculationExpression = "PolarAverage(base1, 60, s)";
                    derivedMessageDef.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[4].Name;
                    derivedMessageDef.CalculationFunctionCategoryId = 4;
                    derivedMessageDef.CalculationFunction = Reference.CalculationFunctions[3];
                    derivedMessageDef.CalculationFunctionId = 3;
                }
                else
                {
                    //if it's not a direction (doesn't have direction units) -> Average()
                    derivedMessageDef.CalculationExpression = "Average(base1, 60, s)";
                    derivedMessageDef.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[1].Name;
                    derivedMessageDef.CalculationFunctionCategoryId = 1;
                    derivedMessageDef.CalculationFunction = Reference.CalculationFunctions[1];
                    derivedMessageDef.CalculationFunctionId = 1;
                }

                // The single series parameter at position 1 binds the averaged expression's base1
                // to the source field and copies that field's units type, units name and symbol.
                derivedMessageDef.AddCalculationParameter(new CalculationParameterModel()
                {
                    BaseFieldDisplayName = item.DisplayName,
                    CalculationParameterID = System.Guid.NewGuid(),
                    DisplayOrder = (short)1,
                    ParameterBaseDataFieldDefId = item.ID,
                    ParameterName = "series",
                    DataFieldPosition = (short)1,
                    IsSeries = true,
                    IsComputeOnUpdate = true,
                    FunctionParameterId = 1,
                    UnitsTypeId = (item.Units.SelectedRefModel as UnitsModel).UnitsType.ID,
                    UnitsTypeName = (item.Units.SelectedRefModel as UnitsModel).UnitsType.Name,
                    UnitsSymbol = (item.Units.SelectedRefModel as UnitsModel).Symbol,
                    IsDataField = true,
                    ParameterBaseDataFieldDef = item,
                    ParameterDisplayName = "Series name",
                    ParameterPosition = 1
                });

                // This replaces any existing argument list. The two arguments fill parameter
                // positions 2 and 3 with "60" and "s", the same time span and units written
                // literally in the calculation expression.
                derivedMessageDef.CalcFunctionArguments = new List<CalculationFunctionArgumentModel>()
                {
                     new CalculationFunctionArgumentModel()
                {
                      ArgumentValue = "60",
                      CalcFunctionArgumentID = System.Guid.NewGuid(),
                      FunctionParameterDisplayName = "Time Span",
                      FunctionParameterId = 2,
                      FunctionParameterIsDataField = false,
                      FunctionParameterName = "timeSpan",
                      FunctionParameterParameterPosition = 2,
                      FunctionParameterUnitsId = 73,
                      FunctionParameterUnitsName = "second",
                      FunctionParameterUnitsTypeId = 27,
                      FunctionParameterUnitsTypeName = "Time Duration",
                      UnitsSymbol = "s"

                },
                    new CalculationFunctionArgumentModel()
                {
                      ArgumentValue = "s",
                      CalcFunctionArgumentID = System.Guid.NewGuid(),
                      FunctionParameterDisplayName = "Time Span Units",
                      FunctionParameterId = 3,
                      FunctionParameterIsDataField = false,
                      FunctionParameterName = "timeSpanUnits",
                      FunctionParameterParameterPosition = 3,
                      FunctionParameterUnitsId = 2,
                      FunctionParameterUnitsName = "None",
                      FunctionParameterUnitsTypeId = 0,
                      FunctionParameterUnitsTypeName = "None",
                      UnitsSymbol = "None"

                }
                };

                // The message goes into addedSamos after its device and before its result field.
                addedSamos.Add(derivedMessageDef);
                var calcResult = new DerivedDataFieldDefModel();
                calcResult.Category = item.Category;
                calcResult.Comment = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!";
                calcResult.Description = $"SAMOS Data Field - Auto Generated to compute 60 second average of '{item.DisplayName}' (Datafield ID: {item.ID})";
                calcResult.DisplayOrder = 1;
                calcResult.DataFieldPosition = 1;
                calcResult.ID = System.Guid.NewGuid();
                calcResult.Keywords = "SAMOS Derived Average Value";
                calcResult.ShipID = item.ShipID;
                calcResult.IsEligibleBaseDataField = false;
                calcResult.IsIncludedAsRefDataSourceForCat = false;
                // A latitude format is set whenever the source field has one or its category's
                // effective value is "Latitude", and the format is always
                // Reference.LatitudeFormats[1] rather than the source's own format; otherwise the
                // value is null. Longitude follows the same rule two lines below.
                calcResult.LatitudeFormat = item.LatitudeFormat != null || item.Category.EffectiveValue.Equals("Latitude") ? Reference.LatitudeFormats[1] : null;
                calcResult.DatetimeFormat = item.DatetimeFormat;
                calcResult.LongitudeFormat = item.LongitudeFormat != null || item.Category.EffectiveValue.Equals("Longitude") ? Reference.LongitudeFormats[1] : null;
                calcResult.TimeFormat = item.TimeFormat;
                // A missing precision defaults to MAX_SAMOS_PRECISION, and any larger value is
                // capped to it; for example, with a cap of 3, a precision of 5 or null both become
                // 3 and a precision of 2 stays 2.
                calcResult.NumericPrecision = (byte)Math.Min(item.NumericPrecision.GetValueOrDefault(MAX_SAMOS_PRECISION), MAX_SAMOS_PRECISION);
                calcResult.Units = item.Units;
                calcResult.WindDirConvention = item.WindDirConvention;
                calcResult.PressAdjustedToSeaLevel = item.PressAdjustedToSeaLevel;
                calcResult.RadiometerDirection = item.RadiometerDirection;
                calcResult.AnemometerZeroLineRefDeg = item.AnemometerZeroLineRefDeg;
                // The result field starts with an empty relationship list instead of copying the
                // source field's relationships.
                calcResult.Relationships = new List<RelationshipModel>();

                // The result field is registered in the configuration and attached to the message
                // as its calculation result before any designator or name is assigned.
                AddWorkingConfigModel(calcResult);
                derivedMessageDef.AddCalcResultDataFieldDef(calcResult);
                addedSamos.Add(calcResult);

                var idxStr = getNextSamosDesignator(item.Category);
                // The designator joins the category's SAMOS designator with the next index string;
                // for example, "X" and "1" give "X1".
                calcResult.SamosDesignator = $"{(item.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{idxStr}";
                // The value, message and device names all embed the same designator, so each
                // generated triple can be matched by name, for example SAMOS-Avg-X1-VALUE,
                // SAMOS-Avg-X1-MSG and SAMOS-Avg-X1-Device.
                calcResult.DisplayName = $"SAMOS-Avg-{calcResult.SamosDesignator}-VALUE";
                calcResult.CalcResultName = calcResult.DisplayName;
                derivedMessageDef.DisplayName = $"SAMOS-Avg-{calcResult.SamosDesignator}-MSG";
                samosInterface.DisplayName = $"SAMOS-Avg-{calcResult.SamosDesignator}-Device";
            }
        }
        /// <summary>
        /// Returns the data fields of each interface's first message definition, skipping
        /// interfaces with no messages.
        /// </summary>
        private List<DataFieldDefinitionModel> getSamosDerivedDatafields(IList<SamosDerivedInterfaceModel> samosInterfaces, bool includeBaseDF = false)
        {
            var retVal = samosInterfaces.Where(si => si.MessageDefinitions.Any()).Select(si => si.MessageDefinitions.FirstOrDefault()).Select(md => md?.DataFieldDefinitions).SelectMany(x => x).ToList();

            // With includeBaseDF set, every collected field is returned unfiltered and duplicates
            // are kept.
            if (includeBaseDF)
            {
                return retVal;
            }

            // Otherwise only fields for which IsSamos holds are returned.
            return retVal.Where(x => IsSamos(x)).ToList();
        }
        /// <summary>
        /// Considers only each interface's first message definition, viewed as a derived message,
        /// and keeps messages where at least one calculation parameter references a base data
        /// field.
        /// </summary>
        private List<DataFieldDefinitionModel> getDerivedDatafieldsUsedInSamos(IList<SamosDerivedInterfaceModel> samosInterfaces, bool includeBaseDF = false, bool isVector = false)
        {
            IEnumerable<DerivedMessageDefModel> msgDefs = samosInterfaces.Where(si => si.MessageDefinitions.Any()).
                        Select(si => si.MessageDefinitions.FirstOrDefault()).Select(si => si as DerivedMessageDefModel).
                        Where(d => d.CalculationParameters.Any(p => p.ParameterBaseDataFieldDef != null));

            // With isVector set, only messages in calculation category 2 are used and their fields
            // are deduplicated by ID. Otherwise every other category is used and duplicates
            // remain.
            var retVal = isVector ?
                msgDefs.Where(m => m.CalculationFunctionCategoryId == 2).Select(md => md.DataFieldDefinitions).SelectMany(x => x).GroupBy(g => g.ID).Select(f => f.First()).ToList() :
                msgDefs.Where(m => m.CalculationFunctionCategoryId != 2).Select(md => md.DataFieldDefinitions).SelectMany(x => x).ToList();

            // The same IsSamos filtering as getSamosDerivedDatafields applies unless includeBaseDF
            // is set.
            if (includeBaseDF)
            {
                return retVal;
            }

            return retVal.Where(x => IsSamos(x)).ToList();
        }
    }
}
