using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity.Migrations;
using System.Linq;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.QAQCDefinitionRepositories
{
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        /// <summary>
        /// Create system NMEA check definitions from available NMEA messages not referenced by
        /// the "NMEA Checks" quality parameter on another custom NMEA check
        /// </summary>
        private void GenerateSystemNmeaCheckDefinitions()
        {
            //Get all quality definitions that are flagged as a system definitions for each NMEA message
            var deleteQualityDefinitions = new List<QualityDefinition>();
            var createQualityDefinitions = new List<QualityDefinition>();
            var newQualityDefinitions = new List<QualityDefinition>();

            using (var context = new callarelEntities())
            {
                //Check if the configuration for the current ship is loaded, if not, skip this
                var deviceConfiguration = _deviceRepository.CurrentDeviceConfiguration;
                // Returning here leaves stored definitions untouched and saves nothing, since
                // SaveChanges is never reached.
                if (deviceConfiguration == null)
                {
                    return;
                }

                var shipId = deviceConfiguration.Ship.ID;

                //Get all messages from configuration
                var keyValuePairs = deviceConfiguration.ConfigModels;
                // An exact type match is used, so subclasses of NmeaMessageDefModel are not picked
                // up.
                var currentMessageDefinitions = keyValuePairs.Where(o => o.Value.GetType() == typeof(NmeaMessageDefModel))
                    .Select(o => (NmeaMessageDefModel) o.Value).ToList();

                // ToList runs the query before the factory is applied, because the factory mapping
                // cannot be translated to SQL.
                var qualityDefinitions = context.quality_definition.Where(d =>
                        d.ship_id == shipId && d.is_system && d.quality_function_id == (int)QualityFunctions.NmeaCheck)
                    .ToList().Select(q => new QualityDefinition(q, deviceConfiguration)).ToList();

                var messageDefinitionsModelIds = currentMessageDefinitions.Select(o => o.ID).ToList();

                //Remove quality parameters that might be outdated due to custom generated sensors. Assumption - Auto generated system NMEA Checks aren't used
                //for other parameters aside from NMEA Checks Param
                foreach (var qualityDef in qualityDefinitions)
                {
                    //Check if the ship still has access to the configs, automatically mark for deletion if an other have lost access
                    if (!ValidateConfigReferences(qualityDef))
                    {
                        deleteQualityDefinitions.Add(qualityDef);
                        continue;
                    }

                    // A definition is dropped when any one of its parameters has no source left in
                    // the current configuration, even if its other parameters still match.
                    if (qualityDef.QualityParameters.Any(d =>
                            !messageDefinitionsModelIds.Contains(d.ParameterBaseMessage.ParameterBaseId)))
                    {
                        //Associated sensors no longer exist in the current configurtion and are marked for deletion
                        deleteQualityDefinitions.Add(qualityDef);
                    }
                }

                //Get available definitions to reference
                DeleteQualityDefinitions(deleteQualityDefinitions, context);

                // Except compares the model instances produced above, so this works only because
                // deleteQualityDefinitions holds those same instances. Rebuilding them would leave
                // deleted definitions in this list.
                createQualityDefinitions = qualityDefinitions.Except(deleteQualityDefinitions).ToList();
                var updateQualityDefinitions = new List<QualityDefinition>();

                //Update any auto generated system configurations that have diferent names than
                //the sensors they are currently associated with

                //existing config - ex: NMEA CHECK: Displayname
                //currentConfigMessageDef - Displayname

                //if not displayname replace
                foreach (var nmeaCheck in createQualityDefinitions)
                {
                    // The sensor is found through the first parameter bound to NmeaCheckSensorI
                    // and the first data field def on it. First throws if a definition has no such
                    // parameter or no data field defs, so every stored NMEA check must carry one.
                    var currentConfigMessageDef = currentMessageDefinitions.FirstOrDefault(d => d.ID == nmeaCheck.QualityParameters.First(p =>
                            p.QualityFunctionParameterId == (int)PersistedFunctionParameters.NmeaDataFieldID)
                        .ParameterBaseMessage.ParameterBaseId);

                    if (currentConfigMessageDef != null)
                    {
                        // The old name is kept so that a rename alone still counts as a change
                        // worth saving.
                        var tempDisplayName = nmeaCheck.DisplayName;
                        nmeaCheck.DisplayName = $"NMEA CHECK: {currentConfigMessageDef.DisplayName}";
                        nmeaCheck.QualityDatafields[0].DisplayName = $"SEVERITY OF {nmeaCheck.DisplayName}";
                        nmeaCheck.QualityDatafields[0].CalcResultName = $"SEVERITY OF {nmeaCheck.DisplayName}";

                        // This runs only when the sensor still exists. A definition with no
                        // NmeaCheckExpectedValue argument gives null here, and the comparison
                        // below would throw.
                        var lookupArgument = nmeaCheck.QualityFunctionArguments.ToList().FirstOrDefault(o => o.FunctionParameterId == (int)PersistedFunctionParameters.NmeaMessageLabel);

                        // ArgumentValue holds the sentence label without its first character, so a
                        // label of 5 characters is stored as its last 4. The definition is
                        // rewritten when that value, the NmeaWord unit or the display name differs
                        // from what the current sensor gives.
                        if (lookupArgument.ArgumentValue != currentConfigMessageDef.SentenceLabel.EffectiveValue.Substring(1) || lookupArgument.ParameterUnitsBase.UnitsId != (short)Units.None || !tempDisplayName.Equals(nmeaCheck.DisplayName))
                        {
                            lookupArgument.ArgumentValue = currentConfigMessageDef.SentenceLabel.EffectiveValue.Substring(1);
                            lookupArgument.ParameterUnitsBase = new ParameterUnitsBase() { UnitsId = (short)Units.None };
                            updateQualityDefinitions.Add(nmeaCheck);
                        }
                    }
                    else
                    {
                        // The sensor is gone from the configuration but the definition passed the
                        // source check, so it is kept and disabled rather than deleted, which
                        // leaves any references to it intact.
                        nmeaCheck.IsEnabled = false;
                        updateQualityDefinitions.Add(nmeaCheck);
                    }
                }
                //Update name, unit, and value references if there were any changes
                UpdateQualityDefinitions(updateQualityDefinitions, context);

                //Grab inputs from each createQualityParameter
                var createQualityDefinitionsInputs = createQualityDefinitions.Select(o => o.QualityParameters
                    .Where(param => param.QualityFunctionParameterId == (int)PersistedFunctionParameters.NmeaDataFieldID)
                    .Select(val => val.ParameterBaseMessage.ParameterBaseId).ToList())
                    .ToList();

                // Message defs already covered by a surviving definition's AmbiguousInput
                // parameters. Only messages missing from this flat list get a new check, so a
                // rerun with an unchanged configuration creates none.
                var usedMessageDefIds = createQualityDefinitionsInputs
                    .SelectMany(o => o, (o, i) => i).ToList();

                //Create quality definitions
                //For each models in definitionModels generate a quality definition, do a diff check to see if generated differs
                foreach (var nmeaDefinition in currentMessageDefinitions.ToList().Where(d => !usedMessageDefIds.Contains(d.ID)))
                {
                    //Add to quality definition add list for calling save functions
                    var qualityDefinitionId = Guid.NewGuid();
                    var qualityDef = new QualityDefinition(qualityDefinitionId, shipId, (int)QualityFunctions.NmeaCheck)
                    {
                        QualityParameters = CreateNmeaCheckQualityParameters(qualityDefinitionId, nmeaDefinition),
                        QualityFunctionArguments = CreateNmeaCheckQualityFunctionArguments(qualityDefinitionId, nmeaDefinition.SentenceLabel.EffectiveValue.Substring(1)),
                        QualityExpression = string.Empty,
                        DisplayName = $"NMEA CHECK: {nmeaDefinition.DisplayName}",
                        IsEnabled = true,
                        IsLogged = true, //Always log generated NmeaCheck definitions
                        IsEquation = false,
                        IsSystem = true,
                        ShipID = shipId,
                    };

                    // The severity field's name follows the check's display name, so it reads
                    // "SEVERITY OF NMEA CHECK: <sensor>".
                    qualityDef.QualityDatafields[0].DisplayName = $"SEVERITY OF {qualityDef.DisplayName}";
                    qualityDef.QualityDatafields[0].CalcResultName = $"SEVERITY OF {qualityDef.DisplayName}";
                    qualityDef.QualityDatafields[0].DataFieldCategoryId = (byte)DataFieldCategories.OtherInteger;
                    // The severity result is the first data field of the definition.
                    qualityDef.QualityDatafields[0].DataFieldPosition = 1;
                    newQualityDefinitions.Add(qualityDef);
                }

                // The delete, update and create helpers work on this one context, and none of it
                // is written until the SaveChanges below. Everything is saved together or not at
                // all.
                CreateQualityDefinitions(newQualityDefinitions, context);

                //Update context to append/modify records
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Update timeout quality definition time arguemnts to reference the timeout duration specified in the app.config
        /// </summary>
        private void GenerateSystemTimeoutQualityDefinitions()
        {
            //Get all quality definitions that are flagged as a system definitions for each message
            var deleteQualityDefinitions = new List<QualityDefinition>();
            var createQualityDefinitions = new List<QualityDefinition>();
            var newQualityDefinitions = new List<QualityDefinition>();
            // This is read before the configuration check. A missing or non-numeric
            // MessageDefinitionTimeout setting throws even when no configuration is loaded.
            var messageTimeoutDuration = int.Parse(ConfigurationManager.AppSettings["MessageTimeoutDuration"]);

            using (var context = new callarelEntities())
            {
                //Check if the configuration for the current ship is loaded, if not, skip this
                var deviceConfiguration = _deviceRepository.CurrentDeviceConfiguration;
                if (deviceConfiguration == null)
                {
                    return;
                }

                var shipId = deviceConfiguration.Ship.ID;

                //Get all messages from configuration
                var keyValuePairs = deviceConfiguration.ConfigModels;
                // An exact type match is used, so only plain MessageDefinitionModel entries become
                // timeout checks.
                var currentMessageDefinitions = keyValuePairs.Where(o => o.Value.GetType() == typeof(MessageDefinitionModel)).Select(o => (MessageDefinitionModel)o.Value).ToList();

                var qualityDefinitions = context.quality_definition.Where(d => d.ship_id == shipId && d.is_system && d.quality_function_id == (int)QualityFunctions.Timeout).ToList().Select(q => new QualityDefinition(q, deviceConfiguration)).ToList();
                var messageDefinitionsModelIds = currentMessageDefinitions.Select(o => o.ID).ToList();

                //Remove quality definitions that might be outdated due to custom generated sensors
                foreach (var qualityDef in qualityDefinitions)
                {
                    //Check if the ship still has access to the configs, automatically mark for deletion if an other have lost access
                    if (!ValidateConfigReferences(qualityDef))
                    {
                        deleteQualityDefinitions.Add(qualityDef);
                        continue;
                    }

                    if (qualityDef.QualityParameters.Any(d => !messageDefinitionsModelIds.Contains(d.ParameterBaseMessage.ParameterBaseId)))
                    {
                        //Associated sensors no longer exist in the current configurtion and are marked for deletion
                        deleteQualityDefinitions.Add(qualityDef);
                    }
                }

                //Get available definitions to reference
                DeleteQualityDefinitions(deleteQualityDefinitions, context);
                createQualityDefinitions = qualityDefinitions.Except(deleteQualityDefinitions).ToList();
                var updateQualityDefinitions = new List<QualityDefinition>();

                //Update any auto generated system configurations that have diferent names than
                //the sensors they are currently associated with
                foreach (var timeoutCheck in createQualityDefinitions)
                {
                    // As with NMEA checks, First throws if a definition has no TimeoutSensorI
                    // parameter or that parameter has no data field defs.
                    var currentConfigMessageDef = currentMessageDefinitions.FirstOrDefault(d => d.ID == timeoutCheck.QualityParameters.First(p => p.QualityFunctionParameterId == (int)PersistedFunctionParameters.TimeoutDataFieldID).ParameterBaseMessage.ParameterBaseId);
                    if (currentConfigMessageDef != null)
                    {
                        var tempDisplayName = timeoutCheck.DisplayName;
                        timeoutCheck.DisplayName = $"TIMEOUT CHECK: {currentConfigMessageDef.DisplayName}";
                        timeoutCheck.QualityDatafields[0].DisplayName = $"SEVERITY OF {timeoutCheck.DisplayName}";
                        timeoutCheck.QualityDatafields[0].CalcResultName = $"SEVERITY OF {timeoutCheck.DisplayName}";

                        var lookupArgument = timeoutCheck.QualityFunctionArguments.ToList().FirstOrDefault(o => o.FunctionParameterId == (int)PersistedFunctionParameters.Timeout);
                        
                        //Something in config and param has changed, disable it
                        if (lookupArgument == null)
                        {
                            // Without a duration argument the check cannot be evaluated, so it is
                            // both disabled and no longer logged.
                            timeoutCheck.IsEnabled = timeoutCheck.IsLogged = false;
                            updateQualityDefinitions.Add(timeoutCheck);
                        }
                        else if (lookupArgument.ArgumentValue != messageTimeoutDuration.ToString() || !tempDisplayName.Equals(timeoutCheck.DisplayName))
                        {
                            lookupArgument.ArgumentValue = messageTimeoutDuration.ToString();
                            lookupArgument.ParameterUnitsBase = new ParameterUnitsBase()
                            { UnitsId = (short)PersistantReferences.Units.Seconds, UnitsSymbol = "s" };
                            updateQualityDefinitions.Add(timeoutCheck);
                        }
                    }
                    else
                    {
                        // The sensor is gone from the configuration, so the check stays stored but
                        // is switched off and no longer logged.
                        timeoutCheck.IsEnabled = timeoutCheck.IsLogged = false;
                        updateQualityDefinitions.Add(timeoutCheck);
                    }
                }
                //Update name, unit, and value references if there were any changes
                UpdateQualityDefinitions(updateQualityDefinitions, context);

                //Grab inputs from each createQualityParameter
                var createQualityDefinitionsInputs = createQualityDefinitions.Select(o =>
                    o.QualityParameters.Where(param =>
                            param.QualityFunctionParameterId == (int)PersistedFunctionParameters.TimeoutDataFieldID).Select(val =>
                            val.ParameterBaseMessage.ParameterBaseId).ToList())
                    .ToList();

                // Flattens the lists of inputs from the surviving definitions. A message def with
                // any timeout check already in place is skipped below.
                var usedMessageDefIds = createQualityDefinitionsInputs
                    .SelectMany(o => o, (o, i) => i).ToList();

                //Create quality definitions
                //For each models in definitionModels generate a quality definition, do a diff check to see if generated differs
                foreach (var timeoutDefinition in currentMessageDefinitions.ToList().Where(d => !usedMessageDefIds.Contains(d.ID)))
                {
                    //Add to quality definition add list for calling save functions
                    var qualityDefinitionId = Guid.NewGuid();
                    var qualityDef = new QualityDefinition(qualityDefinitionId, shipId, (int)QualityFunctions.Timeout)
                    {
                        QualityParameters = CreateTimeoutQualityParameters(qualityDefinitionId, timeoutDefinition),
                        QualityFunctionArguments = CreateTimeoutQualityFunctionArguments(qualityDefinitionId),
                        QualityExpression = string.Empty,
                        DisplayName = $"TIMEOUT CHECK: {timeoutDefinition.DisplayName}",
                        IsEnabled = true,
                        IsLogged = true, //Always log generated TimeoutCheck definitions
                        IsEquation = false,
                        IsSystem = true,
                        ShipID = shipId,
                    };

                    qualityDef.QualityDatafields[0].DisplayName = $"SEVERITY OF {qualityDef.DisplayName}";
                    qualityDef.QualityDatafields[0].CalcResultName = $"SEVERITY OF {qualityDef.DisplayName}";
                    qualityDef.QualityDatafields[0].DataFieldCategoryId = (byte)DataFieldCategories.OtherInteger;
                    qualityDef.QualityDatafields[0].DataFieldPosition = 1;
                    newQualityDefinitions.Add(qualityDef);
                }
                CreateQualityDefinitions(newQualityDefinitions, context);
                // All deletes, updates and creates made in this method are written in this single
                // call.
                context.SaveChanges();
            }
        }
    }
}
