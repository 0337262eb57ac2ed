/*
 * Brings the current ship's system-generated range quality definitions into line with the
 * quality_default_range table, and builds the argument and parameter lists used for range,
 * timeout, timesource and NMEA checks. GenerateSystemRangeQualityDefinitions reads the defaults
 * and the existing range definitions through one callarelEntities context. It sorts those
 * definitions into ones to delete and ones whose bounds or names changed, then builds new
 * definitions for eligible data fields that no kept check covers. All three sets are handed to
 * DeleteQualityDefinitions, UpdateQualityDefinitions and CreateQualityDefinitions on that same
 * context before one SaveChanges. The argument and parameter builders defined here only assemble
 * in-memory models and issue no database calls.
 */
using Quality = CALLAREL.QAQCModel.Definitions;
using System.Collections.Generic;
using System.Data;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.LORRAZO.DAL;
using System.Linq;
using CALLAREL.ElroDor.Interfaces;
using System;

namespace CALLAREL.QAQCDefinitionRepositories
{
    /// <summary>
    /// Class for handling database interactions with the quality check definitions
    /// </summary>
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        //**************************************************************************************
        //* Global Range Check generation
        //**************************************************************************************
        private void GenerateSystemRangeQualityDefinitions()
        {
            // Collects definitions found invalid in both passes below. Deletion waits until both
            // passes finish, so the update pass can first drop the earlier ones by Except.
            List<Quality.QualityDefinition> defsToDelete = new List<Quality.QualityDefinition>();
            // Holds only checks whose bounds or name actually changed. A check that already
            // matches its default and name is skipped and never reaches UpdateQualityDefinitions.
            List<Quality.QualityDefinition> rangeChecksWithValidArguments = new List<Quality.QualityDefinition>();
            // Holds new definitions for candidate data fields that no kept range check references.
            List<Quality.QualityDefinition> defsToCreate = new List<Quality.QualityDefinition>();
            // One context spans every read, delete, update and create, so the single SaveChanges
            // at the end commits them together.
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                // The device configuration supplies both the ship id and the data field models. It
                // is read before any query, so a missing configuration returns before anything is
                // read or changed.
                var deviceConfigurationModel = _deviceRepository.CurrentDeviceConfiguration;
                if (deviceConfigurationModel == null) return; //Can't generate RangeChecks without CurrentShip.DeviceConfig
                // Every range definition read or created below is scoped to this ship id.
                var shipId = deviceConfigurationModel.Ship.ID;

                //Get a list of all the quality_default_range definitions which will be used to create the range checks
                var defaultRanges = context.quality_default_range.ToList();

                //Get all the distinct data field IDs
                var categoryIds = defaultRanges.Select(r => r.data_field_cat_id).Distinct().ToList();

                //Get all the data fields that are going to be used for this ship
                var deviceDataFieldModels = deviceConfigurationModel.ConfigModels.Where(
                    v => v.Value is DataFieldDefinitionModel 
                        && !(v.Value is DerivedDataFieldDefModel) 
                        && ((DataFieldDefinitionModel)v.Value).IsEligibleBaseDataField
                        && ((DataFieldDefinitionModel)v.Value).IsEnabledAllOwners
                    ).Select(s => s.Value as DataFieldDefinitionModel).ToList();

                //Get the true wind data field categories
                List<DataFieldCatModel> trueWindDataFieldCategories = Reference.DataFieldCategories
                    .Where(dfc => dfc.Value.DataFieldCatId == 16 || dfc.Value.DataFieldCatId == 17) //True Wind Direction OR True Wind Speed
                    .Select(dfc => dfc.Value).ToList();
                // True wind fields are taken from all data field models, not only the eligible,
                // enabled, non-derived ones filtered above. They therefore count as selected when
                // deciding which existing checks to keep, even if those filters would exclude
                // them. The creation loop below still requires IsEligibleBaseDataField.
                var trueWindDataFields = deviceConfigurationModel.ConfigModels.Values.OfType<DataFieldDefinitionModel>().Where(curCM => trueWindDataFieldCategories.Contains(curCM.Category.SelectedRefModel)).Select(curCM => curCM).ToList();
                //Add the true wind data fields to the list of valid data fields for QC Checks
                deviceDataFieldModels.AddRange(trueWindDataFields);

                //Remove datafield models that have children...we won't generate the quality default range check for these.
                var deviceDataFieldsWithNoChildren = deviceDataFieldModels.Where(dfCM => 
                                                                                 !dfCM.Relationships.Any(r => r.Type == RelationshipType.Owner));

                // deviceDataFieldsWithNoChildren is a deferred query, so it is re-run here and in
                // each later use against the same list. An existing range check survives the first
                // pass only if one of its parameters points at one of these ids.
                var selectedDataFieldIds = deviceDataFieldsWithNoChildren.Select(d => d.ID).ToList();

                //Get all the System Generated Range Checks for this ship
                var rangeChecks = context.quality_definition.Where(d => d.is_system && d.ship_id == shipId && d.quality_function_id == (int)Quality.QualityFunctions.Range).ToList().Select(q => new Quality.QualityDefinition(q, deviceConfigurationModel)).ToList();

                //No we need to determine which of these quality_definitions is associated with each default RANGE CHECK
                foreach (var rangeCheck in rangeChecks)
                {
                    // A definition whose references fail ValidateConfigReferences is deleted
                    // outright, without the field test below.
                    if (!ValidateConfigReferences(rangeCheck))
                    {
                        defsToDelete.Add(rangeCheck);
                        // Skipping ahead stops the field test from adding the same definition to
                        // defsToDelete a second time.
                        continue;
                    }

                    // A check is dropped when none of its parameters points at a field still in the
                    // selected set; the checks that remain are kept and brought up to date by the
                    // update loop that follows.
                    if (!rangeCheck.QualityParameters.Any(p => selectedDataFieldIds.Contains(p.ParameterBaseDataField.ParameterBaseId)))
                    {
                        defsToDelete.Add(rangeCheck);
                    }
                }

                //Remove the qualitydefinitions to be deleted from the existing collection
                var validRangeChecks = rangeChecks.Except(defsToDelete).ToList();

                //Find definitions where the parameters used the ShipConfig but the LowValue on the Quality Argument doesn't match the value in the defaults or there are no rangeChecks
                foreach (var rangeCheck in validRangeChecks)
                {
                    //Look to see if there is a data field that has _already_ been used in a RANGE CHECK...
                    var selectedDataField = deviceDataFieldsWithNoChildren.FirstOrDefault(f => rangeCheck.QualityParameters.Any(p => p.ParameterBaseDataField.ParameterBaseId == f.ID));

                    // The first pass kept only checks with a parameter id in selectedDataFieldIds,
                    // which comes from this same sequence, so a match is expected here. If none is
                    // found, the check is left untouched.
                    if (selectedDataField != null)
                    {
                        // Saved so the skip test below can tell whether the rename changed
                        // anything.
                        var previousDisplayName = rangeCheck.DisplayName;
                        // Example: a field named Air Temp makes the check RANGE CHECK: Air Temp
                        // and its first result field SEVERITY OF RANGE CHECK: Air Temp. The names
                        // change on the in-memory model even when the check is later skipped.
                        rangeCheck.DisplayName = "RANGE CHECK: " + selectedDataField.DisplayName;
                        // QualityDatafields must hold at least one entry, and the cast on the next
                        // line requires it to be a DerivedDataFieldDefModel; otherwise this
                        // throws.
                        rangeCheck.QualityDatafields[0].DisplayName = "SEVERITY OF " + rangeCheck.DisplayName;
                        ((DerivedDataFieldDefModel)rangeCheck.QualityDatafields[0]).CalcResultName = "SEVERITY OF " + rangeCheck.DisplayName;

                        //Find the matching default
                        quality_default_range defaultRange = defaultRanges.FirstOrDefault(d => d.data_field_cat_id == selectedDataField.Category.SelectedRefModel.ID && d.units_id == selectedDataField.Units.SelectedRefModel.ID);

                        // The default is matched on both category id and units id. For example, a
                        // field whose units were switched to a pair with no default row falls to
                        // the else branch and loses its check.
                        if (defaultRange != null)
                        {
                            //Update the ArgumentValue with the new Low/High values
                            List<Quality.QualityFunctionArgument> rangeArguments = rangeCheck.QualityFunctionArguments.ToList();
                            // The low and high bounds are the arguments with FunctionParameterId 3
                            // and 4. The code expects both to be present.
                            var lowQA = rangeArguments.FirstOrDefault(a => a.FunctionParameterId == 3);
                            var highQA = rangeArguments.FirstOrDefault(a => a.FunctionParameterId == 4);

                            //If the arguments already match the defaults and the RangeCheck hasn't been renamed
                            if (lowQA.ArgumentValue == defaultRange.lower_bound.ToString() && highQA.ArgumentValue == defaultRange.upper_bound.ToString() && previousDisplayName.Equals(rangeCheck.DisplayName))
                                continue;

                            // Reaching here means a bound or the name differed. Both bounds are
                            // rewritten as text from ToString, the same form the skip test
                            // compared; for example, an upper_bound of 50 is stored as "50".
                            lowQA.ArgumentValue = defaultRange.lower_bound.ToString();
                            highQA.ArgumentValue = defaultRange.upper_bound.ToString();

                            // Only changed checks are queued, so unchanged checks cause no update
                            // call.
                            rangeChecksWithValidArguments.Add(rangeCheck);
                        }
                        else // if the defaultRange is null it's no longer valid.
                        {
                            // With no default row left for this category and units pair, the check
                            // is deleted. Its field ids still count as covered in the creation
                            // step, and the same lookup there would find no default for that field
                            // anyway.
                            defsToDelete.Add(rangeCheck);
                        }
                    }
                }

                // Deletes, then updates, then creates are handed the shared context, ahead of the
                // single SaveChanges at the end.
                DeleteQualityDefinitions(defsToDelete, context);
                UpdateQualityDefinitions(rangeChecksWithValidArguments, context); //Update these rangeChecks


                //Remove deviceModels in DeviceDataFieldModels that are now in rangeChecksModels
                var rangeChecksDataFieldIds = validRangeChecks.Select(r => r.QualityParameters.Select(p => p.ParameterBaseDataField.ParameterBaseId).ToList()).SelectMany(list => list, (list, item) => item).ToList();

                // A field referenced by any parameter of a check kept in the first pass gets no
                // new check. For example, with kept checks on fields A and B, only C among
                // candidates A, B and C is considered. The IsEligibleBaseDataField test here drops
                // true wind fields that were added without that filter.
                foreach (var dataField in deviceDataFieldsWithNoChildren.Where(d => d.IsEligibleBaseDataField && !rangeChecksDataFieldIds.Contains(d.ID)))
                {
                    // The same id is passed to the definition, its parameters and its arguments,
                    // which links all three to one definition.
                    var newRangeCheckId = Guid.NewGuid();
                    // Uses the same category-and-units lookup as the update pass. A field with no
                    // matching default row gets no check.
                    var defaults = defaultRanges.FirstOrDefault(d => d.data_field_cat_id == dataField.Category.SelectedRefModel.ID && d.units_id == dataField.Units.SelectedRefModel.ID);

                    if (defaults == null) continue;

                    //Get the unit symbol associated with this data field in this category
                    var unitsSymbol = Reference.Units.Values.FirstOrDefault(u => u.ID == defaults.units_id)?.Symbol ?? string.Empty;

                    //Create a new Model
                    Quality.QualityDefinition newRangeCheckQualityDefinition = new Quality.QualityDefinition(newRangeCheckId, shipId, (int)Quality.QualityFunctions.Range)
                    {
                        QualityParameters = CreateRangeQualityParameters(newRangeCheckId, dataField),
                        QualityFunctionArguments = CreateRangeQualityFunctionArguments(newRangeCheckId, dataField.ID, defaults.lower_bound, defaults.upper_bound, defaults.units_id, unitsSymbol),
                        QualityExpression = string.Empty
                    };

                    // Names follow the same RANGE CHECK and SEVERITY OF pattern as the update
                    // pass, so a later run finds them unchanged and skips the update.
                    newRangeCheckQualityDefinition.DisplayName = "RANGE CHECK: " + dataField.DisplayName;
                    newRangeCheckQualityDefinition.IsEnabled = true;
                    newRangeCheckQualityDefinition.IsLogged = true;
                    newRangeCheckQualityDefinition.IsEquation = false;
                    // The next run reads back only definitions with is_system set and this ship
                    // id, so these two values are what let it find and reconcile this definition.
                    newRangeCheckQualityDefinition.IsSystem = true;
                    newRangeCheckQualityDefinition.ShipID = shipId;

                    // This relies on the constructor having populated QualityDatafields, with the
                    // severity result field at index 0 as a DerivedDataFieldDefModel.
                    newRangeCheckQualityDefinition.QualityDatafields[0].DisplayName = "SEVERITY OF " + newRangeCheckQualityDefinition.DisplayName;
                    ((DerivedDataFieldDefModel)newRangeCheckQualityDefinition.QualityDatafields[0]).CalcResultName = "SEVERITY OF " + newRangeCheckQualityDefinition.DisplayName;
                    // The severity result field is given the OtherInteger category and position 1,
                    // so it is stored as an integer result.
                    newRangeCheckQualityDefinition.QualityDatafields[0].DataFieldCategoryId = (int)Quality.DataFieldCategories.OtherInteger;
                    ((DerivedDataFieldDefModel)newRangeCheckQualityDefinition.QualityDatafields[0]).DataFieldPosition = 1;
                    defsToCreate.Add(newRangeCheckQualityDefinition);
                }

                //Handle saving new RangeCheck creations
                CreateQualityDefinitions(defsToCreate, context);

                // Commits every queued delete, update and create at once. If this throws, the
                // using block still disposes the context.
                context.SaveChanges();
            }
        }
        
        /// <summary>
        /// Utility function to create common RangeCheck QualityArgument collections
        /// </summary>
        /// <param name="qualityDefId"></param>
        /// <param name="dataFieldId"></param>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <param name="unitsId"></param>
        /// <param name="unitsSymbol"></param>
        /// <returns></returns>
        private List<Quality.QualityFunctionArgument> CreateRangeQualityFunctionArguments(Guid qualityDefId, Guid dataFieldId, object low, object high, Int32 unitsId, string unitsSymbol)
        {
            // Returns three arguments in ParameterPosition order 1 to 3: the data field
            // placeholder, the low bound and the high bound.
            List<Quality.QualityFunctionArgument> retVal = new List<Quality.QualityFunctionArgument>();
            // The first argument's value is the literal text dataFieldID. Unlike the bound
            // arguments, it has no units and an empty severity.
            Quality.QualityFunctionArgument dataFieldArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "dataFieldID",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.DataFieldID,
                ParameterDisplayName = "dataFieldID",
                ParameterPosition = 1,
                QualitySeverity = new Quality.QualitySeverity()
                
            };

            // low and high are typed object and stored through ToString, so any numeric bound type
            // works. A null bound throws NullReferenceException here.
            Quality.QualityFunctionArgument lowArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = low.ToString(),
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.RangeLow,
                ParameterDisplayName = "rangeLow",
                ParameterPosition = 2,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = unitsId,
                    UnitsSymbol = unitsSymbol
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                    QualitySeverityId = (int)Quality.QualitySeverities.Error,
                    QualitySeverityName = Quality.QualitySeverities.Error.ToString()
                }
            };

            // Mirrors the low argument at position 3. Both bounds share the same units id, units
            // symbol and Error severity.
            Quality.QualityFunctionArgument highArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = high.ToString(),
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.RangeHigh,
                ParameterDisplayName = "rangeHigh",
                ParameterPosition = 3,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = unitsId,
                    UnitsSymbol = unitsSymbol
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                    QualitySeverityId = (int)Quality.QualitySeverities.Error,
                    QualitySeverityName = Quality.QualitySeverities.Error.ToString()
                }
            };

            retVal.Add(dataFieldArg);
            retVal.Add(lowArg);
            retVal.Add(highArg);

            return retVal;
        }


        /// <summary>
        /// Utility function to create common TimeoutCheck QualityFunctionArgument collections
        /// </summary>
        /// <param name="qualityDefId"></param>
        /// <returns></returns>
        private List<Quality.QualityFunctionArgument> CreateTimeoutQualityFunctionArguments(Guid qualityDefId)
        {
            // Builds two arguments: the data field placeholder and a timeout in seconds taken from
            // application settings.
            List<Quality.QualityFunctionArgument> retVal = new List<Quality.QualityFunctionArgument>();
            // The MessageTimeoutDuration setting is read on every call and must hold an integer.
            // Int32.Parse throws ArgumentNullException when the setting is missing and
            // FormatException when it is not a number.
            int timeout = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["MessageTimeoutDuration"]);
            Quality.QualityFunctionArgument dataFieldArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "dataFieldID",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.TimeoutDataFieldID,
                ParameterDisplayName = "dataFieldID",
                ParameterPosition = 1,
                QualitySeverity = new Quality.QualitySeverity()

            };

            // The timeout is stored as text with seconds units; for example, a setting of 30 gives
            // ArgumentValue "30" with symbol s.
            Quality.QualityFunctionArgument timeoutArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = timeout.ToString(),
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.Timeout,
                ParameterDisplayName = "timeout",
                ParameterPosition = 2,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = (int)Quality.PersistantReferences.Units.Seconds,
                    UnitsSymbol = "s"
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                    QualitySeverityId = (int)Quality.QualitySeverities.Error,
                    QualitySeverityName = Quality.QualitySeverities.Error.ToString()
                }
            };

            retVal.Add(dataFieldArg);
            retVal.Add(timeoutArg);

            return retVal;
        }


        /// <summary>
        /// Utility function to create common TimesourceCheck QualityFunctionArgument collections
        /// </summary>
        /// <param name="qualityDefId"></param>
        /// <param name="timesource"></param>
        /// <returns></returns>
        private List<Quality.QualityFunctionArgument> CreateTimesourceCheckQualityFunctionArguments(Guid qualityDefId, TimeServerModel timesource)
        {
            // Builds three arguments: the timesource placeholder, a frequency of 1 in Hertz, and a
            // TimeLapseLimit of 60 in seconds.
            List<Quality.QualityFunctionArgument> retVal = new List<Quality.QualityFunctionArgument>();
            Quality.QualityFunctionArgument dataFieldArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "timesource",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.TimesourceTimesource,
                ParameterDisplayName = "timesource",
                ParameterPosition = 1,
                QualitySeverity = new Quality.QualitySeverity()

            };

            // This argument's severity is created with no values set, unlike the limit argument,
            // which carries Error. Its units carry an id but no symbol.
            Quality.QualityFunctionArgument frequencyArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "1",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.Frequency,
                ParameterDisplayName = "frequency",
                ParameterPosition = 2,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = (int)Quality.PersistantReferences.Units.Hertz
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                }
            };

            // Like the frequency argument, the limit's units set only an id, leaving UnitsSymbol
            // unset, unlike the range and timeout builders.
            Quality.QualityFunctionArgument limitArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "60",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.FrequencyLimit,
                ParameterDisplayName = "TimeLapseLimit",
                ParameterPosition = 3,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = (int)Quality.PersistantReferences.Units.Seconds
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                    QualitySeverityId = (int)Quality.QualitySeverities.Error,
                    QualitySeverityName = Quality.QualitySeverities.Error.ToString()
                }
            };

            retVal.Add(dataFieldArg);
            retVal.Add(frequencyArg);
            retVal.Add(limitArg);

            return retVal;
        }


        /// <summary>
        /// Utility function to create common NMEACheck QualityFunctionArgument collections
        /// </summary>
        /// <param name="qualityDefId"></param>
        /// <param name="sentenceLabel"></param>
        /// <returns></returns>
        private List<Quality.QualityFunctionArgument> CreateNmeaCheckQualityFunctionArguments(Guid qualityDefId, string sentenceLabel)
        {
            // Builds two arguments: the data field placeholder at position 1 and the sentence
            // label at position 2.
            List<Quality.QualityFunctionArgument> retVal = new List<Quality.QualityFunctionArgument>();
            Quality.QualityFunctionArgument dataFieldArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = "dataFieldID",
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.NmeaDataFieldID,
                ParameterDisplayName = "dataFieldID",
                ParameterPosition = 1,
                QualitySeverity = new Quality.QualitySeverity()

            };

            // sentenceLabel is stored as is in ArgumentValue, so a null label gives a null value.
            // Its units are Units.None because a label has no measure.
            Quality.QualityFunctionArgument labelArg = new Quality.QualityFunctionArgument()
            {
                ArgumentId = new Guid(),
                QualityDefinitionId = qualityDefId,
                ArgumentValue = sentenceLabel,
                FunctionParameterId = (int)Quality.PersistedFunctionParameters.NmeaMessageLabel,
                ParameterDisplayName = "messageLabel",
                ParameterPosition = 2,
                ParameterUnitsBase = new Quality.ParameterUnitsBase()
                {
                    UnitsId = (int)Units.None
                },
                QualitySeverity = new Quality.QualitySeverity()
                {
                    QualitySeverityId = (int)Quality.QualitySeverities.Error,
                    QualitySeverityName = Quality.QualitySeverities.Error.ToString()
                }
            };

            retVal.Add(dataFieldArg);
            retVal.Add(labelArg);

            return retVal;
        }

        /// <summary>
        /// Utility function to create common Timesource quality parameters.
        /// </summary>
        /// <param name="qualityDefId"></param>
        /// <param name="timeServer"></param>
        /// <returns></returns>
        private List<Quality.QualityParameter> CreateTimesourceCheckQualityParameters(Guid qualityDefId, TimeServerModel timeServer)
        {
            // Returns a single parameter bound to the time server as a device rather than to a
            // data field.
            List<Quality.QualityParameter> retVal = new List<Quality.QualityParameter>();

            //Just take the first (only) category id
            int categoryId = (int)Quality.QualityInputCategories.TimeServer;

            // The category name is the TimeServer enum member name produced by ToString, so it
            // tracks any rename of that member.
            var cat = new Quality.QualityInputCategory()
            {
                QualityInputCategoryId = categoryId,
                QualityInputCategoryName = ((Quality.QualityInputCategories)categoryId).ToString()
            };

            // timeServer must be non-null, since its ID and DisplayName are read here.
            // ParameterBaseDataField is null, so code that reads
            // ParameterBaseDataField.ParameterBaseId, as the range passes above do, must not be
            // given these parameters. The function parameter id matches the first argument built
            // by CreateTimesourceCheckQualityFunctionArguments.
            Quality.QualityParameter tsParameter = new Quality.QualityParameter()
            {
                QualityParameterId = Guid.NewGuid()
                ,ParameterBaseDataField = null
                ,ParameterBaseDevice = new Quality.ParameterBase()
                {
                    ParameterBaseId = timeServer.ID,
                    ParameterBaseDisplayName = timeServer.DisplayName
                }
                ,QualityFunctionParameterId = (int)Quality.PersistedFunctionParameters.TimesourceTimesource
                ,QualityDefinitionId = qualityDefId
                ,QualityInputCategory = cat
                ,ParameterPosition = 1
                ,ParameterDisplayName = "timesource"
            };
            retVal.Add(tsParameter);

            return retVal;
        }
    }
}
