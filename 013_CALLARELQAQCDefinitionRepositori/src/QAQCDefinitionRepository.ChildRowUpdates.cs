/*
 * Reconciles stored quality definitions and their child rows (alerts, parameters and function
 * arguments) with incoming models, using one Entity Framework context that the caller owns. For
 * each child kind, the tracked entity rows are wrapped as models and keyed by id. The incoming
 * model's rows are keyed the same way, and the two key sets are compared to decide which rows to
 * create, delete or update. Rows are only marked Added, Deleted or Modified on the context and
 * nothing is saved here, so the changes reach the database only when the caller saves that same
 * context. Each child method expects the quality_definition entity to be tracked by the given
 * context, with its child collection loaded.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;

namespace CALLAREL.QAQCDefinitionRepositories
{
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        /// <summary>
        /// Sorts incoming definitions by whether their id already exists, then updates before
        /// creating. For example, stored {A,B} and input {B,C} give create {C} and update {B}; A is
        /// left as is because stored definitions missing from the input are never deleted here.
        /// </summary>
        private void UpdateOrCreateQualityDefinitions(List<QualityDefinition> definitions, callarelEntities context)
        {
            List<QualityDefinition> allDefinitions = RequestQualityDefinitions(context);
            List<QualityDefinition> definitionsToCreate = definitions.Where(d => !allDefinitions.Select(q => q.QualityDefinitionId).Contains(d.QualityDefinitionId)).ToList();
            // The update set is the complement of the create set within the input, so every input
            // definition lands in exactly one set, and duplicate ids land in the same one.
            List<QualityDefinition> definitionsToUpdate = definitions.Where(d => !definitionsToCreate.Select(q => q.QualityDefinitionId).Contains(d.QualityDefinitionId)).ToList();

            UpdateQualityDefinitions(definitionsToUpdate, context);
            CreateQualityDefinitions(definitionsToCreate, context);
        }

        private void UpdateQualityAlerts(quality_definition qualityDefinitionEntity, QualityDefinition qualityDefinitionModel, callarelEntities context)
        {
            // Stored rows are wrapped as QualityAlert models so they can be compared with incoming
            // models through QualityAlertComparer; ToDictionary throws if two rows share an id.
            Dictionary<Guid, QualityAlert> existingAlerts = qualityDefinitionEntity.quality_alert.Select(p => new QualityAlert(p)).ToDictionary(m => m.QualityAlertId);
            // A null alert list on the model counts as empty, so every stored alert is then
            // scheduled for deletion.
            Dictionary<Guid, QualityAlert> newAlerts = qualityDefinitionModel.QualityAlerts?.ToDictionary(p => p.QualityAlertId) ?? new Dictionary<Guid, QualityAlert>();

            List<QualityAlert> alertsToCreate = newAlerts.Values.Where(p => !existingAlerts.ContainsKey(p.QualityAlertId)).ToList();
            List<QualityAlert> alertIdsToDelete = existingAlerts.Values.Where(p => !newAlerts.ContainsKey(p.QualityAlertId)).ToList();
            // This holds every stored alert, including those about to be deleted; it only feeds
            // the Intersect below.
            List<QualityAlert> alertsToKeep = existingAlerts.Values.ToList();

            // Incoming alerts that QualityAlertComparer treats as equal to a stored one are left
            // untouched, so no write happens for them.
            List<QualityAlert> alertsUnchanged = newAlerts.Values.Intersect(alertsToKeep, new QualityAlertComparer()).ToList();
            // Update set is incoming minus unchanged minus new. Example: stored {X,Y}, incoming
            // {Y',Z}: create {Z}, delete {X}, and Y' is updated only if the comparer finds it
            // differs from Y.
            List<QualityAlert> alertsToUpdate = newAlerts.Values.Except(alertsUnchanged, new QualityAlertComparer()).Except(alertsToCreate, new QualityAlertComparer()).ToList();

            //delete any alerts that are no longer present
            foreach (QualityAlert alert in alertIdsToDelete)
            {
                // First cannot fail here because the id came from this same collection.
                quality_alert alertEntity = qualityDefinitionEntity.quality_alert.First(p => p.quality_alert_id == alert.QualityAlertId);
                // Marks the row deleted, then drops it from the parent's collection and from the
                // set; the delete is carried out when the context is saved.
                context.Entry(alertEntity).State = EntityState.Deleted;
                qualityDefinitionEntity.quality_alert.Remove(alertEntity);
                context.quality_alert.Remove(alertEntity);
            }

            //Create alerts that are new
            foreach (QualityAlert alert in alertsToCreate)
            {
                // QualityAlertType must be non-null, or building the row throws.
                quality_alert alertEntity = new quality_alert
                {
                    quality_alert_id = alert.QualityAlertId,
                    quality_alert_type_id = alert.QualityAlertType.QualityAlertTypeId,                    
                    quality_definition_id = alert.QualityDefinitionId,
                    alert_parameter = alert.AlertParameter
                };
                // Setting the state attaches the new row to the context as Added; adding it to the
                // parent's collection keeps the entity graph in step for code that reads it later
                // in this unit of work.
                context.Entry(alertEntity).State = EntityState.Added;
                qualityDefinitionEntity.quality_alert.Add(alertEntity);
            }

            //update alerts that are old and new
            foreach (QualityAlert alert in alertsToUpdate)
            {
                // Update candidates all have ids present among the stored rows, so First finds a
                // match.
                quality_alert alertEntity = qualityDefinitionEntity.quality_alert.First(p => p.quality_alert_id == alert.QualityAlertId);
                alertEntity.quality_alert_id = alert.QualityAlertId;
                alertEntity.quality_alert_type_id = alert.QualityAlertType.QualityAlertTypeId;                
                alertEntity.quality_definition_id = alert.QualityDefinitionId;
                alertEntity.alert_parameter = alert.AlertParameter;
                // Modified marks every scalar column for writing, not just the ones that changed.
                context.Entry(alertEntity).State = EntityState.Modified;
            }
        }

        private void UpdateQualityParameters(quality_definition qualityDefinitionEntity, QualityDefinition qualityDefinitionModel, callarelEntities context)
        {
            // Wrapping each stored row needs the device repository's current configuration, so the
            // comparison below depends on that configuration at call time.
            Dictionary<Guid, QualityParameter> existingParams = qualityDefinitionEntity.quality_parameter.Select(p => new QualityParameter(p, _deviceRepository.CurrentDeviceConfiguration)).ToDictionary(m => m.QualityParameterId);
            Dictionary<Guid, QualityParameter> newParams = qualityDefinitionModel.QualityParameters?.ToDictionary(p => p.QualityParameterId) ?? new Dictionary<Guid, QualityParameter>();

            List<QualityParameter> parametersToCreate = newParams.Values.Where(p => !existingParams.ContainsKey(p.QualityParameterId)).ToList();
            List<QualityParameter> parameterIdsToDelete = existingParams.Values.Where(p => !newParams.ContainsKey(p.QualityParameterId)).ToList();
            List<QualityParameter> parametersToKeep = existingParams.Values.ToList();

            List<QualityParameter> parametersUnchanged = newParams.Values.Intersect(parametersToKeep, new QualityParameterComparer()).ToList();
            // Same split as for alerts: new ids are created, missing ids are deleted, and matched
            // ids are updated unless QualityParameterComparer treats them as equal.
            List<QualityParameter> parametersToUpdate = newParams.Values.Except(parametersUnchanged, new QualityParameterComparer()).Except(parametersToCreate, new QualityParameterComparer()).ToList();

            //delete any Params that are no longer present
            foreach (QualityParameter param in parameterIdsToDelete)
            {
                // The id came from this collection, so First always matches; the row is then
                // marked deleted and removed from both the parent collection and the set.
                quality_parameter paramEntity = qualityDefinitionEntity.quality_parameter.First(p => p.quality_parameter_id == param.QualityParameterId);
                context.Entry(paramEntity).State = EntityState.Deleted;
                qualityDefinitionEntity.quality_parameter.Remove(paramEntity);
                context.quality_parameter.Remove(paramEntity);
            }

            //Create Params that are new
            foreach (QualityParameter param in parametersToCreate)
            {
                quality_parameter paramEntity = new quality_parameter
                {
                    quality_parameter_id = param.QualityParameterId,
                    quality_function_parameter_id = param.QualityFunctionParameterId,
                    quality_definition_id = param.QualityDefinitionId,
                    quality_parameter_name = param.ParameterDisplayName,
                    quality_input_category_id = param.QualityInputCategory.QualityInputCategoryId,
                    parameter_input_id = param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.DataField || param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.QualityDataField ? param.ParameterBaseDataField.ParameterBaseId : param.ParameterBaseMessage.ParameterBaseId
                };
                context.Entry(paramEntity).State = EntityState.Added;
                qualityDefinitionEntity.quality_parameter.Add(paramEntity);
            }

            //update Params that are old and new
            foreach (QualityParameter param in parametersToUpdate)
            {
                quality_parameter paramEntity = qualityDefinitionEntity.quality_parameter.First(p => p.quality_parameter_id == param.QualityParameterId);

                // Applies the same category rule as creation, so that a parameter moved between
                // categories points at the matching base object.
                if (param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.DataField || param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.QualityDataField)
                {
                    paramEntity.parameter_input_id = param.ParameterBaseDataField.ParameterBaseId;
                }
                else
                {
                    paramEntity.parameter_input_id = param.ParameterBaseMessage.ParameterBaseId;
                }
                paramEntity.quality_input_category_id = param.QualityInputCategory.QualityInputCategoryId;
                paramEntity.quality_function_parameter_id = param.QualityFunctionParameterId;
                paramEntity.quality_parameter_name = param.ParameterDisplayName;
                paramEntity.quality_parameter_id = param.QualityParameterId;
                paramEntity.quality_definition_id = param.QualityDefinitionId;
                // Marking the row Modified writes all of its columns on save, including the
                // unchanged key.
                context.Entry(paramEntity).State = EntityState.Modified;
            }
        }

        private void UpdateQualityArguments(quality_definition qualityDefinitionEntity, QualityDefinition qualityDefinitionModel, callarelEntities context)
        {
            // Arguments are keyed by ArgumentId, which maps to quality_function_argument_id;
            // duplicate ids in either collection make ToDictionary throw.
            Dictionary<Guid, QualityFunctionArgument> existingArgs = qualityDefinitionEntity.quality_function_argument.Select(a => new QualityFunctionArgument(a)).ToDictionary(m => m.ArgumentId);
            // A null argument list on the model removes all stored arguments of the definition.
            Dictionary<Guid, QualityFunctionArgument> newArgs = qualityDefinitionModel.QualityFunctionArguments?.ToDictionary(p => p.ArgumentId) ?? new Dictionary<Guid, QualityFunctionArgument>();

            List<QualityFunctionArgument> argsToCreate = newArgs.Values.Where(p => !existingArgs.ContainsKey(p.ArgumentId)).ToList();
            List<QualityFunctionArgument> argumentIdsToDelete = existingArgs.Values.Where(p => !newArgs.ContainsKey(p.ArgumentId)).ToList();
            List<QualityFunctionArgument> argsToKeep = existingArgs.Values.ToList();

            List<QualityFunctionArgument> argsUnchanged = newArgs.Values.Intersect(argsToKeep, new QualityFunctionArgumentComparer()).ToList();
            // Matched arguments that QualityFunctionArgumentComparer treats as equal are skipped;
            // the rest of the matched ones are rewritten below.
            List<QualityFunctionArgument> argsToUpdate = newArgs.Values.Except(argsUnchanged, new QualityFunctionArgumentComparer()).Except(argsToCreate, new QualityFunctionArgumentComparer()).ToList();

            //delete any Args that are no longer present
            foreach (QualityFunctionArgument arg in argumentIdsToDelete)
            {
                // The match always exists, because the deletion candidates come from this same
                // collection.
                quality_function_argument argEntity = qualityDefinitionEntity.quality_function_argument.First(p => p.quality_function_argument_id == arg.ArgumentId);
                context.Entry(argEntity).State = EntityState.Deleted;
                qualityDefinitionEntity.quality_function_argument.Remove(argEntity);
                context.quality_function_argument.Remove(argEntity);
            }

            //Create Args that are new
            foreach (QualityFunctionArgument arg in argsToCreate)
            {
                quality_function_argument argEntity = new quality_function_argument
                {
                    quality_function_argument_id = arg.ArgumentId,
                    quality_definition_id = arg.QualityDefinitionId,
                    quality_argument_value = arg.ArgumentValue,
                    quality_severity_id = arg.QualitySeverity?.QualitySeverityId,
                    units_id = arg.ParameterUnitsBase?.UnitsId ?? 2,
                    quality_function_parameter_id = arg.FunctionParameterId
                };
                // The new row is attached as Added and also linked into the parent collection.
                context.Entry(argEntity).State = EntityState.Added;
                qualityDefinitionEntity.quality_function_argument.Add(argEntity);
            }

            //update Args that are old and new
            foreach (QualityFunctionArgument argument in argsToUpdate)
            {
                // Every field is copied back from the model, and the row is marked Modified so all
                // of its columns are written on save.
                quality_function_argument argEntity = qualityDefinitionEntity.quality_function_argument.First(p => p.quality_function_argument_id == argument.ArgumentId);
                argEntity.quality_function_argument_id = argument.ArgumentId;
                argEntity.quality_definition_id = argument.QualityDefinitionId;
                argEntity.quality_argument_value = argument.ArgumentValue;
                argEntity.quality_severity_id = argument.QualitySeverity?.QualitySeverityId;
                argEntity.units_id = argument.ParameterUnitsBase?.UnitsId ?? 2; //this UNITS_DATA_FIELD_UNITS_ID property is added to prevent database exception for "NOT NULL constraint" 
                argEntity.quality_function_parameter_id = argument.FunctionParameterId;
                context.Entry(argEntity).State = EntityState.Modified;
            }
        }
    }
}
