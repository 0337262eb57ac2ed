using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        /// <summary>
        /// Determines whether the input SAMOS vector datafields are applicable and, if so, 
        /// updates all pertinent model objects accordingly. In addition, updates the list
        /// of all models in the working configuration that were updated.
        /// </summary>
        private void updateSamosVectorAverage(
            ref List<SamosDerivedInterfaceModel> samosInterfaces,
            DataFieldDefinitionModel magnitudeModel,
            DataFieldDefinitionModel directionModel,
            ref List<ConfigModel> updatedSamos)
        {
            bool isSamosInterfaceEnabled = true;

            // Walks OwnedBy twice, from data field to message definition to sensor interface. A
            // null magnitudeModel or a failed cast yields null. First throws if a model has no
            // OwnedBy relationship.
            var sensorInterface = (magnitudeModel
                                       ?.Relationships.First(r =>
                                           r.Type == RelationshipType.OwnedBy).RelatedConfigModel as
                                       MessageDefinitionModel)?.Relationships
                .First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as SensorInterfaceModel;
            var sensorInterface2 = (directionModel
                                        ?.Relationships.First(r =>
                                            r.Type == RelationshipType.OwnedBy).RelatedConfigModel as
                                        MessageDefinitionModel)?.Relationships
                .First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as SensorInterfaceModel;

            // Returns only when both sensor interfaces resolve and none of the two fields, their
            // messages or their interfaces is Modified. If either interface is null, execution
            // continues to the checks below.
            if (sensorInterface != null &&
                sensorInterface.State != CallarelModelState.Modified &&
                sensorInterface2 != null &&
                sensorInterface2.State != CallarelModelState.Modified &&
                magnitudeModel.State != CallarelModelState.Modified &&
                directionModel.State != CallarelModelState.Modified &&
                (magnitudeModel.Relationships
                     .FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as
                     MessageDefinitionModel)?.State != CallarelModelState.Modified &&
                (directionModel.Relationships
                     .FirstOrDefault(r => r.Type == RelationshipType.OwnedBy)?.RelatedConfigModel as
                     MessageDefinitionModel)?.State != CallarelModelState.Modified)
                return;

            // Keys the SAMOS derived fields by ID, so duplicate IDs make ToDictionary throw. It
            // keeps fields whose message is in the working configuration and maps them to those
            // messages; Cast throws on any other type. It then takes the first category-2 message
            // that contains both source field IDs. The same message can appear once per field,
            // which FirstOrDefault tolerates.
            var samosMessage = getDerivedDatafieldsUsedInSamos(samosInterfaces, false, true)
                .ToDictionary(x => x.ID)
                .Where(df =>
                    WorkingDeviceConfiguration.ConfigModels.ContainsKey(df.Value.MessageDefId))
                .Select(df => WorkingDeviceConfiguration.ConfigModels[df.Value.MessageDefId])
                .Cast<DerivedMessageDefModel>().ToList()
                .Where(dm => dm.CalculationFunctionCategoryId == 2).ToList()
                .FirstOrDefault(m => m.CalculationFunctionCategoryId == 2 &&
                                     m.DataFieldDefinitions.Any(d => d.ID == magnitudeModel.ID) &&
                                     m.DataFieldDefinitions.Any(d => d.ID == directionModel.ID));

            var calcResultFields =
                samosMessage?.CalcResultDataFieldDefs.ToList();

            // The method returns without logging when no message matched or it lacks exactly two
            // result fields.
            if (calcResultFields == null || calcResultFields.Count() != 2)
            {
                return;
            }

            // Both result fields must have working copies, because they are indexed directly
            // below.
            if (!WorkingDeviceConfiguration.ConfigModels.ContainsKey(calcResultFields[0].ID) ||
                !WorkingDeviceConfiguration.ConfigModels.ContainsKey(calcResultFields[1].ID))
            {
                _logger.Error("Error updating SAMOS vector average: {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            // Both results must belong to one message, so either MessageDefId later leads to the
            // same message.
            if (calcResultFields[0].MessageDefId != calcResultFields[1].MessageDefId)
            {
                _logger.Error("Error updating SAMOS vector average: SAMOS message definition mismatched, {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            // Uses the working-configuration instances rather than the ones listed on the message,
            // so the edits land on the working copies.
            var df1 = WorkingDeviceConfiguration.ConfigModels[calcResultFields[0].ID] as DerivedDataFieldDefModel;
            var df2 = WorkingDeviceConfiguration.ConfigModels[calcResultFields[1].ID] as DerivedDataFieldDefModel;
            if (df1 == null || df2 == null)
            {
                _logger.Error("Error updating SAMOS vector average: {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            // unitsId is a deferred query and is re-run for each category tested. categoryIds
            // holds every category whose standard units include a unit of units type 2.
            var unitsId =
                Reference.Units.Where(u => u.Value.UnitsType.ID == 2).Select(s => s.Value.ID);
            var categoryIds = Reference.DataFieldCategories.Where(c => c.Value.StandardUnits.Any(su =>
                    unitsId.Contains(su.ID)))
                .Select(s => s.Value.ID).ToList();

            DerivedDataFieldDefModel magnitudeDataField;
            DerivedDataFieldDefModel directionDataField;
            // Result roles come from category, not list order. df1 is tested first, so if both
            // categories qualify, df1 becomes the direction field.
            if (categoryIds.Contains(df1.Category.SelectedRefModel.ID))
            {
                directionDataField = df1;
                magnitudeDataField = df2;
            }
            else if (categoryIds.Contains(df2.Category.SelectedRefModel.ID))
            {
                directionDataField = df2;
                magnitudeDataField = df1;
            }
            else
            {
                _logger.Error("Error updating SAMOS vector average: UnitsType invalid, {0} paired with {1}", magnitudeModel?.DisplayName, directionModel?.DisplayName);
                return;
            }

            // Returns with a log when the message is missing or not a DerivedMessageDefModel,
            // because the null flows through to samosDerivedInterface.
            var message = WorkingDeviceConfiguration.ConfigModels[directionDataField.MessageDefId] as DerivedMessageDefModel;
            var samosDerivedInterface = (message as ConfigModel)?.Relationships.First(r => r.Type == RelationshipType.OwnedBy)
                    .RelatedConfigModel as SamosDerivedInterfaceModel;
            if (samosDerivedInterface == null)
            {
                _logger.Error("Error updating SAMOS vector average: Interface invalid, {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            // Disable the average if the direction we're trying to average is not in angle units
            var directionUnits = directionModel?.Units.SelectedRefModel as UnitsModel;
            // Execution continues after disabling so the rest of the configuration is still
            // written. The cleared flag keeps the assignment below from enabling them again.
            if (directionUnits == null || directionUnits.UnitsType.ID != 2)
            {
                samosDerivedInterface.IsEnabled = message.IsEnabled = false;
                if (!updatedSamos.Contains(samosDerivedInterface))
                    updatedSamos.Add(samosDerivedInterface);
                if (!updatedSamos.Contains(message))
                    updatedSamos.Add(message);

                isSamosInterfaceEnabled = false;
            }

            // ** Interface config **
            samosDerivedInterface.Description = $"SAMOS Interface - Auto Generated to compute 60 second average of '{magnitudeModel.DisplayName}' (Datafield ID: {magnitudeModel.ID})";
            samosDerivedInterface.Keywords = "SAMOS Derived Average Device";
            samosDerivedInterface.ShipID = magnitudeModel.ShipID;
            samosDerivedInterface.IsEquation = false;
            // Display order is one past the number of SAMOS derived interfaces among the top-level
            // models. For example, with three such interfaces the value is 4.
            samosDerivedInterface.DisplayOrder =
                (short)(WorkingDeviceConfiguration.TopLevelModels.Count(m => m is SamosDerivedInterfaceModel) + 1);
            // Enabled only if the direction units passed and both source fields are eligible base
            // fields enabled through all owners. Any one false disables both message and
            // interface.
            var isSamosKeyFieldValid = isSamosInterfaceEnabled &&
                                       magnitudeModel.IsEligibleBaseDataField &&
                                       magnitudeModel.IsEnabledAllOwners &&
                                       directionModel.IsEligibleBaseDataField &&
                                       directionModel.IsEnabledAllOwners;
            message.IsEnabled = samosDerivedInterface.IsEnabled = isSamosKeyFieldValid;
            // ** Message config **
            message.State = CallarelModelState.Modified;
            samosDerivedInterface.State = CallarelModelState.Modified;
            magnitudeDataField.State = CallarelModelState.Modified;
            directionDataField.State = CallarelModelState.Modified;
            message.Comment = "AUTO GENERATED - ANY USER MODIFICATIONS WILL BE OVERWRITTEN ON NEXT PUBLISH!";
            message.Description = $"SAMOS Message - Auto Generated to compute 60 second average of '{magnitudeModel.DisplayName}' (Datafield ID: {magnitudeModel.ID})";
            message.Keywords = "SAMOS Derived Average Message";
            message.ShipID = magnitudeModel.ShipID;
            message.IsLogged = true;
            message.IsSamos = true;
            message.LogFolderPath = "SAMOS";
            // These are fixed entries in the Reference lookups. The function ID 6 and category ID
            // 2 are stored alongside the looked-up objects.
            message.SentenceLabel = Reference.SentenceLabels[2];
            message.TerminationCharacter = Reference.AsciiCharacters[10];
            message.CalculationExpression = "VectorAverage(magnitude, direction, 60, s)";
            message.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[2].Name;
            message.CalculationFunctionCategoryId = 2;
            message.CalculationFunction = Reference.CalculationFunctions[6];
            message.CalculationFunctionId = 6;

            // A return here leaves the changes above on the objects. Unless the disable branch
            // ran, it does not add them to updatedSamos.
            var cp = message.CalculationParameters.ToList();
            if (cp.Count != 2)
            {
                _logger.Error("Error updating SAMOS vector average: {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            CalculationParameterModel magParam;
            CalculationParameterModel dirParam;
            // Parameters are matched by name in either order. Any other pair of names logs and
            // returns.
            if (cp[0].ParameterName == "magnitude" && cp[1].ParameterName == "direction")
            {
                magParam = cp[0];
                dirParam = cp[1];
            }
            else if (cp[0].ParameterName == "direction" && cp[1].ParameterName == "magnitude")
            {
                magParam = cp[1];
                dirParam = cp[0];
            }
            else
            {
                _logger.Error("Error updating SAMOS vector average: {0} paired with {1}", magnitudeModel?.DisplayName,
                    directionModel?.DisplayName);
                return;
            }

            // SAMOS designators and derived field display names are only renewed when a parameter's category changed.
            if (magParam.ParameterBaseDataFieldDef.Category.SelectedRefModel.ID !=
                magnitudeModel.Category.SelectedRefModel.ID
                ||
                dirParam.ParameterBaseDataFieldDef.Category.SelectedRefModel.ID != directionModel.Category.SelectedRefModel.ID)
            {
                // getNextSamosDesignator is called once per category. The message and interface
                // names reuse the magnitude field's number from the second call. For example,
                // designator AB with number 3 gives SAMOS-VectorAvg-AB3-VALUE,
                // SAMOS-VectorAvg-AB3-MSG and SAMOS-VectorAvg-AB3-Device.
                var designatorInt = getNextSamosDesignator(directionModel.Category);
                directionDataField.SamosDesignator =
                    $"{(directionModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{designatorInt}";
                directionDataField.DisplayName = $"SAMOS-VectorAvg-{directionDataField.SamosDesignator}-VALUE";
                directionDataField.CalcResultName = directionDataField.DisplayName;
                // The result field takes the source category. At the next call this comparison
                // stays equal, which is why names stay stable until a category changes again.
                directionDataField.Category = directionModel.Category;

                designatorInt = getNextSamosDesignator(magnitudeModel.Category);
                magnitudeDataField.SamosDesignator =
                    $"{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{designatorInt}";
                magnitudeDataField.DisplayName = $"SAMOS-VectorAvg-{magnitudeDataField.SamosDesignator}-VALUE";
                magnitudeDataField.CalcResultName = magnitudeDataField.DisplayName;
                magnitudeDataField.Category = magnitudeModel.Category;

                message.DisplayName =
                    $"SAMOS-VectorAvg-{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{designatorInt}-MSG";
                samosDerivedInterface.DisplayName =
                    $"SAMOS-VectorAvg-{(magnitudeModel.Category.SelectedRefModel as DataFieldCatModel).SamosDesignator}{designatorInt}-Device";
            }

            // Always rebinds the parameters to the current source fields, whether or not names
            // were renewed. The unit casts assume each source field's selected units are a
            // UnitsModel.
            magParam.BaseFieldDisplayName = magnitudeModel.DisplayName;
            magParam.ParameterBaseDataFieldDefId = magnitudeModel.ID;
            magParam.UnitsTypeId = (magnitudeModel.Units.SelectedRefModel as UnitsModel).UnitsType.ID;
            magParam.UnitsTypeName = (magnitudeModel.Units.SelectedRefModel as UnitsModel).UnitsType.Name;
            magParam.UnitsSymbol = (magnitudeModel.Units.SelectedRefModel as UnitsModel).Symbol;
            magParam.ParameterBaseDataFieldDef = magnitudeModel;
            dirParam.BaseFieldDisplayName = directionModel.DisplayName;
            dirParam.ParameterBaseDataFieldDefId = directionModel.ID;
            dirParam.UnitsTypeId = (directionModel.Units.SelectedRefModel as UnitsModel).UnitsType.ID;
            dirParam.UnitsTypeName = (directionModel.Units.SelectedRefModel as UnitsModel).UnitsType.Name;
            dirParam.UnitsSymbol = (directionModel.Units.SelectedRefModel as UnitsModel).Symbol;
            dirParam.ParameterBaseDataFieldDef = directionModel;
            
            directionDataField.Description =
                $"SAMOS Data Field - Auto Generated to compute 60 second average of '{directionModel.DisplayName}' (Datafield ID: {directionModel.ID})";
            // The direction result takes its latitude, datetime and longitude formats from the
            // magnitude source but its time format from the direction source.
            directionDataField.LatitudeFormat = magnitudeModel.LatitudeFormat;
            directionDataField.DatetimeFormat = magnitudeModel.DatetimeFormat;
            directionDataField.LongitudeFormat = magnitudeModel.LongitudeFormat;
            directionDataField.TimeFormat = directionModel.TimeFormat;
            // Precision is capped at 5, and null also becomes 5. For example, 7 gives 5, 2 stays 2
            // and null gives 5.
            directionDataField.NumericPrecision = (byte?)Math.Min((uint)(directionModel.NumericPrecision ?? 5), 5);
            directionDataField.Units = directionModel.Units;
            // Only the direction result receives the wind, pressure, radiometer and anemometer
            // settings, all copied from the direction source.
            directionDataField.WindDirConvention = directionModel.WindDirConvention;
            directionDataField.PressAdjustedToSeaLevel = directionModel.PressAdjustedToSeaLevel;
            directionDataField.RadiometerDirection = directionModel.RadiometerDirection;
            directionDataField.AnemometerZeroLineRefDeg = directionModel.AnemometerZeroLineRefDeg;

            magnitudeDataField.Description =
                $"SAMOS Data Field - Auto Generated to compute 60 second average of '{magnitudeModel.DisplayName}' (Datafield ID: {magnitudeModel.ID})";
            magnitudeDataField.LatitudeFormat = magnitudeModel.LatitudeFormat;
            magnitudeDataField.DatetimeFormat = magnitudeModel.DatetimeFormat;
            magnitudeDataField.LongitudeFormat = magnitudeModel.LongitudeFormat;
            magnitudeDataField.TimeFormat = magnitudeModel.TimeFormat;
            magnitudeDataField.NumericPrecision = (byte?)Math.Min((uint)(magnitudeModel.NumericPrecision ?? 5), 5);
            magnitudeDataField.Units = magnitudeModel.Units;

            // Each of the four models is added at most once, including any already added by the
            // disable branch above.
            if (!updatedSamos.Contains(samosDerivedInterface))
                updatedSamos.Add(samosDerivedInterface);
            if (!updatedSamos.Contains(message))
                updatedSamos.Add(message);
            if (!updatedSamos.Contains(magnitudeDataField))
                updatedSamos.Add(magnitudeDataField);
            if (!updatedSamos.Contains(directionDataField))
                updatedSamos.Add(directionDataField);
        }
    }
}
