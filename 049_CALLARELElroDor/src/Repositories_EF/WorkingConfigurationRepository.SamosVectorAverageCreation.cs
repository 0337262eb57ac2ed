using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        /// <summary>
        /// samosInterfaces is read but never reassigned here. addedSamos only grows, receiving four
        /// models on success and none on the early return. Each new model gets a fresh Guid, so
        /// repeated calls can only be prevented by the guard below.
        /// </summary>
        private void createNewSamosVectorAverage(ref List<SamosDerivedInterfaceModel> samosInterfaces, DataFieldDefinitionModel magnitudeModel, DataFieldDefinitionModel directionModel, ref List<ConfigModel> addedSamos)
        {
            // The guard gathers fields from getDerivedDatafieldsUsedInSamos and keys them by ID,
            // so two entries sharing an ID make ToDictionary throw ArgumentException. It keeps
            // derived fields whose owning message is itself owned by a SamosDerivedInterfaceModel.
            // It then asks whether that owning message has any calculation parameter based on the
            // direction or magnitude field's ID. Every First call throws if a model has no OwnedBy
            // relationship.
            if ((from s in getDerivedDatafieldsUsedInSamos(samosInterfaces, true, true).ToDictionary((x => x.ID)).Values.Where(df => df is DerivedDataFieldDefModel && (((DerivedDataFieldDefModel)df).Relationships.First(r => (r.Type == RelationshipType.OwnedBy)).RelatedConfigModel as MessageDefinitionModel).Relationships.First(r => (r.Type == RelationshipType.OwnedBy)).RelatedConfigModel is SamosDerivedInterfaceModel).ToList()
                where s is DerivedDataFieldDefModel && ((((DerivedDataFieldDefModel)s).Relationships.First(r => (r.Type == RelationshipType.OwnedBy)).RelatedConfigModel as DerivedMessageDefModel).CalculationParameters.Where(p => (p.ParameterBaseDataFieldDefId.Equals(directionModel.ID) || p.ParameterBaseDataFieldDefId.Equals(magnitudeModel.ID))).Any())
                select s).Any())
            {
                // Returning here leaves the working configuration and addedSamos untouched, so one
                // source field never gets a second average.
                return;
            }

            // The existing SamosDerivedInterfaceModel instances are counted before this one is
            // added. For example, three existing interfaces give this one DisplayOrder 4.
            var samosVectorMagnitudeInterface = new SamosDerivedInterfaceModel
            {
                Description = "SAMOS Interface - Auto Generated to compute 60 second average of '" + magnitudeModel.DisplayName + "' (Datafield ID: " + magnitudeModel.ID + ")",
                ID = Guid.NewGuid(),
                Keywords = "SAMOS Derived Average Device",
                ShipID = magnitudeModel.ShipID,
                IsEquation = false,
                DisplayOrder = (short)(WorkingDeviceConfiguration.TopLevelModels.Count(m => m is SamosDerivedInterfaceModel) + 1)
            };
            // The interface is registered before AddDerivedMessageDef is given it, and the message
            // is created from this interface.
            AddWorkingConfigModel(samosVectorMagnitudeInterface);
            addedSamos.Add(samosVectorMagnitudeInterface);

            var samosVectorMagReductionMsg = AddDerivedMessageDef(samosVectorMagnitudeInterface);
            samosVectorMagReductionMsg.Comment = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!";
            var derivedMessageDef = samosVectorMagReductionMsg;
            derivedMessageDef.Description = "SAMOS Message - Auto Generated to compute 60 second average of '" + magnitudeModel.DisplayName + "' (Datafield ID: " + magnitudeModel.ID + ")";
            samosVectorMagReductionMsg.Keywords = "SAMOS Derived Average Message";
            samosVectorMagReductionMsg.ShipID = magnitudeModel.ShipID;
            samosVectorMagReductionMsg.IsLogged = true;
            samosVectorMagReductionMsg.IsSamos = true;
            samosVectorMagReductionMsg.LogFolderPath = "SAMOS";
            // The Id values set below repeat the indices used to read the category and function
            // from Reference (2 and 6). Changing one without the other leaves the stored name and
            // Id describing different entries.
            samosVectorMagReductionMsg.SentenceLabel = Reference.SentenceLabels[2];
            samosVectorMagReductionMsg.TerminationCharacter = Reference.AsciiCharacters[10];
            // magnitude and direction in this expression match the ParameterName of the two
            // parameters added next. 60 and s match the two argument values built further down.
            samosVectorMagReductionMsg.CalculationExpression = "VectorAverage(magnitude, direction, 60, s)";
            samosVectorMagReductionMsg.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[2].Name;
            samosVectorMagReductionMsg.CalculationFunctionCategoryId = 2;
            samosVectorMagReductionMsg.CalculationFunction = Reference.CalculationFunctions[6];
            samosVectorMagReductionMsg.CalculationFunctionId = 6;
            // The magnitude source is parameter position 1. Its units are read through an as-cast
            // that is then dereferenced, so units that are not a UnitsModel throw
            // NullReferenceException here, before the check further down runs.
            samosVectorMagReductionMsg.AddCalculationParameter(new CalculationParameterModel
            {
                BaseFieldDisplayName = magnitudeModel.DisplayName,
                CalculationParameterID = Guid.NewGuid(),
                DisplayOrder = 1,
                ParameterBaseDataFieldDefId = magnitudeModel.ID,
                ParameterName = "magnitude",
                DataFieldPosition = 3,
                IsSeries = true,
                IsComputeOnUpdate = true,
                FunctionParameterId = 16,
                UnitsTypeId = (magnitudeModel.Units.SelectedRefModel as UnitsModel).UnitsType.ID,
                UnitsTypeName = (magnitudeModel.Units.SelectedRefModel as UnitsModel).UnitsType.Name,
                UnitsSymbol = (magnitudeModel.Units.SelectedRefModel as UnitsModel).Symbol,
                IsDataField = true,
                ParameterBaseDataFieldDef = magnitudeModel,
                ParameterDisplayName = "Series magnitude name",
                ParameterPosition = 1
            });

            // The direction source is parameter position 2, with DataFieldPosition 4 next to
            // magnitude's 3. It uses the same unit lookup, which throws the same way for
            // non-UnitsModel units.
            samosVectorMagReductionMsg.AddCalculationParameter(new CalculationParameterModel
            {
                BaseFieldDisplayName = directionModel.DisplayName,
                CalculationParameterID = Guid.NewGuid(),
                DisplayOrder = 1,
                ParameterBaseDataFieldDefId = directionModel.ID,
                ParameterName = "direction",
                DataFieldPosition = 4,
                IsSeries = true,
                IsComputeOnUpdate = true,
                FunctionParameterId = 17,
                UnitsTypeId = (directionModel.Units.SelectedRefModel as UnitsModel).UnitsType.ID,
                UnitsTypeName = (directionModel.Units.SelectedRefModel as UnitsModel).UnitsType.Name,
                UnitsSymbol = (directionModel.Units.SelectedRefModel as UnitsModel).Symbol,
                IsDataField = true,
                ParameterBaseDataFieldDef = directionModel,
                ParameterDisplayName = "Series direction name",
                ParameterPosition = 2
            });

            var windDirRefModel = directionModel.Units.SelectedRefModel as UnitsModel;
            // Direction units of an unexpected type still produce the full set of models. The
            // interface and the message are created but marked disabled, and both are still added
            // to addedSamos.
            if (windDirRefModel == null || windDirRefModel.UnitsType.ID != 2)
            {
                samosVectorMagnitudeInterface.IsEnabled = samosVectorMagReductionMsg.IsEnabled = false;
            }

            var timeSpanArgs = new List<CalculationFunctionArgumentModel>
            {
                new CalculationFunctionArgumentModel
                {
                    // Changing the averaging window means editing this value, the literal in
                    // CalculationExpression and every "60 second" description string together.
                    ArgumentValue = "60",
                    CalcFunctionArgumentID = Guid.NewGuid(),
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
                new CalculationFunctionArgumentModel
                {
                    ArgumentValue = "s",
                    CalcFunctionArgumentID = Guid.NewGuid(),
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
            samosVectorMagReductionMsg.CalcFunctionArguments = timeSpanArgs;
            // The message is appended after the interface and before its result fields, which
            // keeps the documented order of addedSamos.
            addedSamos.Add(samosVectorMagReductionMsg);

            // The direction result copies format, units and instrument settings from the direction
            // source. It takes DisplayOrder and DataFieldPosition 2, leaving position 1 for the
            // magnitude result. Its DisplayName and SamosDesignator are temporary and are replaced
            // once a designator number is assigned.
            var samosVectorDirectionValue = new DerivedDataFieldDefModel
            {
                Category = directionModel.Category,
                Comment = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!",
                Description = "SAMOS Data Field - Auto Generated to compute 60 second average of '" + directionModel.DisplayName + "' (Datafield ID: " + directionModel.ID + ")",
                CalcResultName = "SAMOS-VectorAvg-" + directionModel.DisplayName + "-VALUE",
                DisplayName = "SAMOS-VectorAvg-" + directionModel.DisplayName + "-VALUE",
                DisplayOrder = 2,
                DataFieldPosition = 2,
                ID = Guid.NewGuid(),
                Keywords = "SAMOS Derived Vector Average Value",
                ShipID = directionModel.ShipID,
                IsEligibleBaseDataField = false,
                IsIncludedAsRefDataSourceForCat = false,
                LatitudeFormat = directionModel.LatitudeFormat,
                DatetimeFormat = directionModel.DatetimeFormat,
                LongitudeFormat = directionModel.LongitudeFormat,
                TimeFormat = directionModel.TimeFormat,
                NumericPrecision = (byte)Math.Min(directionModel.NumericPrecision ?? MAX_SAMOS_PRECISION, MAX_SAMOS_PRECISION),
                Units = directionModel.Units,
                WindDirConvention = directionModel.WindDirConvention,
                PressAdjustedToSeaLevel = directionModel.PressAdjustedToSeaLevel,
                RadiometerDirection = directionModel.RadiometerDirection,
                AnemometerZeroLineRefDeg = directionModel.AnemometerZeroLineRefDeg,
                SamosDesignator = (directionModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator,
                Relationships = new List<RelationshipModel>()
            };
            // The field is registered, attached as a calculation result of the message, and only
            // then appended to addedSamos.
            AddWorkingConfigModel(samosVectorDirectionValue);
            samosVectorMagReductionMsg.AddCalcResultDataFieldDef(samosVectorDirectionValue);
            addedSamos.Add(samosVectorDirectionValue);

            // The magnitude result mirrors the direction result but copies from the magnitude
            // source and takes position 1.
            var samosVectorMagnitudeValue = new DerivedDataFieldDefModel
            {
                Category = magnitudeModel.Category,
                Comment = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!",
                Description = "SAMOS Data Field - Auto Generated to compute 60 second average of '" + magnitudeModel.DisplayName + "' (Datafield ID: " + magnitudeModel.ID + ")",
                CalcResultName = "SAMOS-VectorAvg-" + magnitudeModel.DisplayName + "-VALUE",
                DisplayName = "SAMOS-VectorAvg-" + magnitudeModel.DisplayName + "-VALUE",
                DisplayOrder = 1,
                DataFieldPosition = 1,
                ID = Guid.NewGuid(),
                Keywords = "SAMOS Derived Vector Average Value",
                ShipID = magnitudeModel.ShipID,
                IsEligibleBaseDataField = false,
                IsIncludedAsRefDataSourceForCat = false,
                LatitudeFormat = magnitudeModel.LatitudeFormat,
                DatetimeFormat = magnitudeModel.DatetimeFormat,
                LongitudeFormat = magnitudeModel.LongitudeFormat,
                TimeFormat = magnitudeModel.TimeFormat,
                NumericPrecision = (byte)Math.Min(magnitudeModel.NumericPrecision ?? MAX_SAMOS_PRECISION, MAX_SAMOS_PRECISION),
                Units = magnitudeModel.Units,
                WindDirConvention = magnitudeModel.WindDirConvention,
                PressAdjustedToSeaLevel = magnitudeModel.PressAdjustedToSeaLevel,
                RadiometerDirection = magnitudeModel.RadiometerDirection,
                AnemometerZeroLineRefDeg = magnitudeModel.AnemometerZeroLineRefDeg,
                SamosDesignator = (magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator,
                Relationships = new List<RelationshipModel>()
            };
            AddWorkingConfigModel(samosVectorMagnitudeValue);
            samosVectorMagReductionMsg.AddCalcResultDataFieldDef(samosVectorMagnitudeValue);
            addedSamos.Add(samosVectorMagnitudeValue);

            // Designators are requested only after both result fields are registered. The final
            // designator is the category prefix followed by the returned number. For example,
            // prefix "AB" and number 3 give "AB3" and the display name
            // "SAMOS-VectorAvg-AB3-VALUE".
            var id = getNextSamosDesignator(directionModel.Category);
            samosVectorDirectionValue.SamosDesignator = $"{(directionModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{id}";
            samosVectorDirectionValue.DisplayName = "SAMOS-VectorAvg-" + samosVectorDirectionValue.SamosDesignator + "-VALUE";
            // CalcResultName is kept equal to DisplayName, as it was in the initializer.
            samosVectorDirectionValue.CalcResultName = samosVectorDirectionValue.DisplayName;
            // id is overwritten here, so from now on it holds the magnitude field's number, not
            // the direction field's.
            id = getNextSamosDesignator(magnitudeModel.Category);
            samosVectorMagnitudeValue.SamosDesignator = $"{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{id}";
            samosVectorMagnitudeValue.DisplayName = "SAMOS-VectorAvg-" + samosVectorMagnitudeValue.SamosDesignator + "-VALUE";
            samosVectorMagnitudeValue.CalcResultName = samosVectorMagnitudeValue.DisplayName;

            // The message and interface take their names from the magnitude result's designator.
            // With prefix "AB" and number 3 these become "SAMOS-VectorAvg-AB3-MSG" and
            // "SAMOS-VectorAvg-AB3-Device". Before this point neither of them has a DisplayName
            // set here.
            samosVectorMagReductionMsg.DisplayName = $"SAMOS-VectorAvg-{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{id}-MSG";
            samosVectorMagnitudeInterface.DisplayName = $"SAMOS-VectorAvg-{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{id}-Device";
        }
    }
}
