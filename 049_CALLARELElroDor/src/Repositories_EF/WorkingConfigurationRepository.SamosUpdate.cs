using NLog;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using CALLAREL.ElroDor.Interfaces;
using System.Collections;
using CALLAREL.Common;
using System.Collections.Concurrent;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public partial class WorkingConfigurationRepository : DeviceConfigurationRepository, IWorkingConfigurationRepository
    {
        #region Private Methods
        /// <summary>
        /// Updates SAMOS Derived Averaging interfaces on the configuration in preparation to save or publish.
        /// </summary>
        private List<ConfigModel> updateSamosObjects(ref List<SamosDerivedInterfaceModel> samosInterfaces, IList<DataFieldDefinitionModel> datafieldsOfInterest, ref List<ConfigModel> updatedSamos)
        {
            // Derived SAMOS fields are keyed by ID, where ToDictionary throws on a duplicate ID,
            // and then mapped to their owning messages through MessageDefId. A field whose message
            // is not in WorkingDeviceConfiguration.ConfigModels is dropped rather than looked up.
            var samosAndDerived = this.getDerivedDatafieldsUsedInSamos(samosInterfaces, false, false).Cast<DerivedDataFieldDefModel>()
                .ToDictionary(x => x.ID).Where(df => this.WorkingDeviceConfiguration.ConfigModels.ContainsKey(df.Value.MessageDefId)).Select(df => this.WorkingDeviceConfiguration.ConfigModels[df.Value.MessageDefId]).Cast<DerivedMessageDefModel>().ToList();

            // Filter out Derived Latest and Live values...SAMOS doesnt want to average those. They want to average the base data field
            samosAndDerived = samosAndDerived.Cast<DerivedMessageDefModel>().Where(dm => dm.CalculationFunctionCategoryId != (int)CalculationFunctionCategories.Assignment).ToList();

            foreach (var curDF in datafieldsOfInterest)
            {
                // The first matching message wins when several list curDF as a base field; with no
                // match, dm and therefore df are null and the field is skipped.
                var dm = samosAndDerived.FirstOrDefault(m => m.CalculationFunctionCategoryId != (int)CalculationFunctionCategories.Assignment && m.DataFieldDefinitions.Any(d => d.ID == curDF.ID));
                // A matched message is expected to have at least one result field, since First
                // throws on an empty list.
                var df = dm?.CalcResultDataFieldDefs.First();

                // Result fields already marked Deleted keep their state and are not resynced.
                if (df != null && df.State != CallarelModelState.Deleted)
                {
                    // Both owners are found through the OwnedBy relationship, and First throws if
                    // a model has none.
                    var relatedMessage = curDF.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel as MessageDefinitionModel;
                    var relatedInterface = relatedMessage?.Relationships.First(r => r.Type == RelationshipType.OwnedBy)
                        .RelatedConfigModel as SensorInterfaceModel;


                    // Unchanged fields whose owners are also unchanged leave their SAMOS objects
                    // untouched, so only edits trigger regeneration.
                    if (curDF.State == CallarelModelState.MODIFIED || relatedInterface?.State == CallarelModelState.MODIFIED || relatedMessage.State == CallarelModelState.MODIFIED)
                    {
                        // A new category ID gets a fresh designator made of the category's SAMOS
                        // designator plus the next sequence number; for example, designator "X"
                        // with seqNum 3 gives "X3" and the name "SAMOS-Avg-X3-VALUE".
                        if (((DataFieldCatModel)df.Category.SelectedRefModel).ID != ((DataFieldCatModel)curDF.Category.SelectedRefModel).ID)
                        {
                            var seqNum = getNextSamosDesignator(curDF.Category);
                            df.SamosDesignator = $"{((DataFieldCatModel)curDF.Category.SelectedRefModel).SamosDesignator}{seqNum}";
                            df.DisplayName = $"SAMOS-Avg-{df.SamosDesignator}-VALUE";
                            df.CalcResultName = df.DisplayName;
                        }
                        // The latitude and longitude formats become the second reference entry
                        // when the base field has its own format or its category is Latitude or
                        // Longitude; otherwise they are cleared.
                        df.LatitudeFormat = curDF.LatitudeFormat != null || curDF.Category.EffectiveValue.Equals("Latitude")
                            ? (RefModel)Reference.LatitudeFormats[1] : null;
                        df.DatetimeFormat = curDF.DatetimeFormat;
                        df.LongitudeFormat = curDF.LongitudeFormat != null || curDF.Category.EffectiveValue.Equals("Longitude")
                            ? (RefModel)Reference.LongitudeFormats[1] : null;
                        df.TimeFormat = curDF.TimeFormat;
                        // Precision is capped at MAX_SAMOS_PRECISION, and a null base precision
                        // takes the cap; if the cap were 2, a base precision of 5 gives 2.
                        df.NumericPrecision = Math.Min(curDF.NumericPrecision ?? MAX_SAMOS_PRECISION, MAX_SAMOS_PRECISION);  // SAMOS expects a little data precision
                        df.Units = curDF.Units;
                        df.WindDirConvention = curDF.WindDirConvention;
                        df.PressAdjustedToSeaLevel = curDF.PressAdjustedToSeaLevel;
                        df.RadiometerDirection = curDF.RadiometerDirection;
                        df.AnemometerZeroLineRefDeg = curDF.AnemometerZeroLineRefDeg;
                        df.Description =
                            $"SAMOS Data Field - Auto Generated to compute 60 second average of '{curDF.DisplayName}' (Datafield ID: {curDF.ID})";
                        df.State = CallarelModelState.MODIFIED;
                        var derivedMessage = (DerivedMessageDefModel)WorkingDeviceConfiguration.ConfigModels[df.MessageDefId];
                        // Only the first calculation parameter is rewritten, pointing at the base
                        // field as position 1, which is what base1 in the expression refers to.
                        var calcParam = derivedMessage.CalculationParameters.FirstOrDefault();
                        calcParam.BaseFieldDisplayName = curDF.DisplayName;
                        calcParam.DataFieldPosition = 1;
                        calcParam.UnitsTypeId = ((UnitsModel)curDF.Units.SelectedRefModel).UnitsType.ID;
                        calcParam.UnitsTypeName = ((UnitsModel)curDF.Units.SelectedRefModel).UnitsType.Name;
                        calcParam.UnitsSymbol = ((UnitsModel)curDF.Units.SelectedRefModel).Symbol;
                        derivedMessage.State = CallarelModelState.MODIFIED;

                        // Polar Angle Average calc function for polar angular values, else simple average (60 Second Average).
                        if (((UnitsModel)curDF.Units.SelectedRefModel).UnitsType.ID == (int) UnitsTypes.Angle)
                        {
                            // Angle units get the polar-average function and category; everything
                            // else falls to the plain statistical average below.
                            derivedMessage.CalculationExpression = $"PolarAverage(base1, 60, s)";
                            derivedMessage.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[(int) CalculationFunctionCategories.PolarStatistical].Name;
                            derivedMessage.CalculationFunctionCategoryId = (int) CalculationFunctionCategories.PolarStatistical;
                            derivedMessage.CalculationFunction = Reference.CalculationFunctions[(int) CalculationFunctions.PolarAverage];
                            derivedMessage.CalculationFunctionId = (int) CalculationFunctions.PolarAverage;
                        }
                        else
                        {
                            derivedMessage.CalculationExpression = $"Average(base1, 60, s)";
                            derivedMessage.CalculationFunctionCategoryName = Reference.CalculationFunctionCategories[(int) CalculationFunctionCategories.Statistical].Name;
                            derivedMessage.CalculationFunctionCategoryId = (int) CalculationFunctionCategories.Statistical;
                            derivedMessage.CalculationFunction = Reference.CalculationFunctions[(int) CalculationFunctions.Average];
                            derivedMessage.CalculationFunctionId = (int) CalculationFunctions.Average;
                        }

                        // The interface is the derived message's OwnedBy owner, cast directly to
                        // the SAMOS type.
                        var sensorInterface = (SamosDerivedInterfaceModel)derivedMessage.Relationships.First(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel;
                        sensorInterface.Description =
                            $"SAMOS Interface - Auto Generated to compute 60 second average of '{curDF.DisplayName}' (Datafield ID: {curDF.ID})";

                        // This compares category object references rather than the IDs checked
                        // earlier; when they differ, the message and interface names are rebuilt
                        // from the designator that is current now.
                        if (df.Category != curDF.Category)
                        {
                            derivedMessage.DisplayName = $"SAMOS-Avg-{df.SamosDesignator}-MSG";
                            sensorInterface.DisplayName = $"SAMOS-Avg-{df.SamosDesignator}-Device";
                        }

                        // It is necessary to update Category after using it to figure out what to label the Samos messages, otherwise it will be too late
                        df.Category = curDF.Category;
                        // The interface and message share one flag, true only when the base field
                        // is eligible, enabled across all owners and not excluded from SAMOS.
                        sensorInterface.IsEnabled = derivedMessage.IsEnabled = curDF.IsEligibleBaseDataField && curDF.IsEnabledAllOwners && !curDF.IsExcludedFromSAMOS;
                        derivedMessage.State = CallarelModelState.MODIFIED;
                        sensorInterface.State = CallarelModelState.MODIFIED;

                        // Contains checks keep each object in the list once, even when several
                        // fields touch the same object or the list already holds entries from an
                        // earlier call.
                        if (!updatedSamos.Contains(sensorInterface))
                            updatedSamos.Add(sensorInterface);
                        if (!updatedSamos.Contains(derivedMessage))
                            updatedSamos.Add(derivedMessage);
                        if (!updatedSamos.Contains(df))
                            updatedSamos.Add(df);
                    }
                }
            }

            // This is the same list the caller passed by ref, with this call's additions.
            return updatedSamos;
        }
        #endregion Private Methods
    }
}
