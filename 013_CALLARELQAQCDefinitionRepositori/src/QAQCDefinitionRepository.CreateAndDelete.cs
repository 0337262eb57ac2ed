/*
 * Builds, validates and stores quality definitions. Three helpers each build a one-element
 * parameter list: NMEA checksum and timeout checks get a message parameter, range checks get a
 * data-field parameter. ValidateConfigReferences checks every parameter of a definition against
 * the current device configuration or against stored quality rows. Each public create, update and
 * delete method opens its own callarelEntities context, passes a materialized list to a
 * context-taking overload and calls SaveChanges once. The private create overload maps each
 * definition's parameters, arguments, alerts and data fields into entity rows under a new
 * quality_definition, and the private delete overload removes the child rows by definition ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel.Definitions;
using QualityDefinition = CALLAREL.QAQCModel.Definitions.QualityDefinition;
using System.Data.Entity;

namespace CALLAREL.QAQCDefinitionRepositories
{
    // Interface implentation for IQAQCDefinitionRepository to retrieve quality functions, definitions, parameters, 
    // and arguments, and to store and retrieve measured quality definitions to and from the database.

    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        /// Create the quality parameters for nmea checksum
        List<QualityParameter> CreateNmeaCheckQualityParameters(Guid qualityDefId, MessageDefinitionModel messageDefinition)
        {
            // The list always holds exactly one parameter, so callers get a single-input
            // definition.
            List<QualityParameter> qualityParameters = new List<QualityParameter>();
            // The Message category makes ValidateConfigReferences look this parameter up among
            // enabled message definitions, and makes the create path store the message ID as
            // parameter_input_id.
            QualityInputCategory qic = new QualityInputCategory() 
                { QualityInputCategoryId = (int)QualityInputCategories.Message, QualityInputCategoryName = QualityInputCategories.Message.ToString() };

            // The message is the only input: there is no data field, the position is fixed at 1,
            // and the ID is fresh on every call, so two calls never share a parameter ID.
            QualityParameter param = new QualityParameter()
            {
                QualityParameterId = Guid.NewGuid(),
                ParameterBaseDataField = null,
                ParameterBaseMessage = new ParameterBase() { ParameterBaseId = messageDefinition.ID, ParameterBaseDisplayName = messageDefinition.DisplayName},
                QualityFunctionParameterId = (int)PersistedFunctionParameters.NmeaDataFieldID,
                QualityDefinitionId = qualityDefId,
                QualityInputCategory = qic,
                ParameterPosition = 1,
                ParameterDisplayName = "messageID"
            };
            qualityParameters.Add(param);

            return qualityParameters;
        }

        /// Create the quality parameters for timeout
        List<QualityParameter> CreateTimeoutQualityParameters(Guid qualityDefId, MessageDefinitionModel messageDefinition)
        {
            List<QualityParameter> qualityParameters = new List<QualityParameter>();
            QualityInputCategory qic = new QualityInputCategory() 
                { QualityInputCategoryId = (int)QualityInputCategories.Message, QualityInputCategoryName = QualityInputCategories.Message.ToString() };

            // This matches the NMEA parameter except that it is tied to the timeout function
            // parameter through TimeoutDataFieldID.
            QualityParameter param = new QualityParameter()
            {
                QualityParameterId = Guid.NewGuid(),
                ParameterBaseDataField = null,
                ParameterBaseMessage = new ParameterBase() { ParameterBaseId = messageDefinition.ID, ParameterBaseDisplayName = messageDefinition.DisplayName },
                QualityFunctionParameterId = (int)PersistedFunctionParameters.TimeoutDataFieldID,
                QualityDefinitionId = qualityDefId,
                QualityInputCategory = qic,
                ParameterPosition = 1,
                ParameterDisplayName = "messageID"
            };
            qualityParameters.Add(param);

            return qualityParameters;
        }

        /// Create the quality parameters for range
        List<QualityParameter> CreateRangeQualityParameters(Guid qualityDefId, DataFieldDefinitionModel dataField)
        {
            List<QualityParameter> qualityParameters = new List<QualityParameter>();
            // With the DataField category, validation requires both the data field and its owning
            // message to exist, and creation stores the data field ID as the input.
            QualityInputCategory qic = new QualityInputCategory()
                { QualityInputCategoryId = (int)QualityInputCategories.DataField, QualityInputCategoryName = QualityInputCategories.DataField.ToString() };

            // Both bases are filled: the data field itself and the message it belongs to
            // (MessageDefId and MessageDefName). ValidateConfigReferences reads both.
            QualityParameter param = new QualityParameter()
            {
                QualityParameterId = Guid.NewGuid(),
                ParameterBaseDataField = new ParameterBase() { ParameterBaseId = dataField.ID, ParameterBaseDisplayName = dataField.DisplayName },
                ParameterBaseMessage = new ParameterBase() { ParameterBaseId = dataField.MessageDefId, ParameterBaseDisplayName = dataField.MessageDefName },
                QualityFunctionParameterId = (int)PersistedFunctionParameters.DataFieldID,
                QualityDefinitionId = qualityDefId,
                QualityInputCategory = qic,
                ParameterPosition = 1,
                ParameterDisplayName = "dataFieldID"
            };
            qualityParameters.Add(param);

            return qualityParameters;
        }

        /// Create the quality alerts
        List<QualityAlert> CreateQualityAlerts()
        {
            // Definitions built with these helpers start with no alerts, so the alert loop in the
            // create path adds no rows for them.
            return new List<QualityAlert>();
        }

        /// Determines if the errors are present based on the config references
        /// <param name="definition">The quality definition</param>
        public bool ValidateConfigReferences(QualityDefinition definition)
        {
            // The flag starts true and is only ever ANDed, so one failing parameter makes the
            // result false for good. A definition with no parameters is valid.
            bool isValid = true;
            var currentConfiguration = _deviceRepository.CurrentDeviceConfiguration;

            // The context is opened on every call, but only the QualityDataField case queries it.
            using (callarelEntities dbContext = new callarelEntities())
            {
                foreach (var param in definition.QualityParameters)
                {
                    // The category decides where a parameter's reference must be found: the
                    // in-memory configuration for Message, Derived, DataField and TimeServer, and
                    // the database for QualityDataField.
                    switch (param.QualityInputCategory.QualityInputCategoryId)
                    {
                        case (int)QualityInputCategories.Message:
                        case (int)QualityInputCategories.Derived:
                            // Derived parameters are checked exactly like Message parameters. The
                            // referenced message must exist and be enabled for all owners; if it
                            // exists but is disabled for any owner, the definition is invalid.
                            var messages = currentConfiguration.ConfigModels.Select(s => s.Value).Where(v => v is MessageDefinitionModel).ToList();
                            var foundItem = messages.Any(m => m.ID == param.ParameterBaseMessage.ParameterBaseId && m.IsEnabledAllOwners);
                            isValid &= foundItem;
                            break;

                        case (int)QualityInputCategories.DataField:
                            // The message list is rebuilt here because each case assigns the
                            // variable independently.
                            messages = currentConfiguration.ConfigModels.Select(s => s.Value).Where(v => v is MessageDefinitionModel).ToList();

                            List<DataFieldDefinitionModel> dataFields = currentConfiguration.ConfigModels
                                .Where(v => v.Value is DataFieldDefinitionModel)
                                .Select(s => s.Value as DataFieldDefinitionModel)
                                .ToList();
                            var foundMessage = messages.Any(m => m.ID == param.ParameterBaseMessage.ParameterBaseId && m.IsEnabledAllOwners);
                            // The data field must also be eligible as a base field, not merely
                            // present.
                            var foundDataField = dataFields.Any(m => m.ID == param.ParameterBaseDataField.ParameterBaseId && m.IsEligibleBaseDataField);
                            // The non-short-circuit & evaluates both lookups, and both must
                            // succeed.
                            isValid &= foundMessage & foundDataField;
                            break;

                        // Here the message base holds a quality definition ID, and the data field
                        // base holds a quality_data_field_def ID. Both are checked against stored
                        // rows, not against the configuration.
                        case (int)QualityInputCategories.QualityDataField:
                            var trustedMessage = dbContext.quality_definition
                                .Any(m => m.quality_definition_id == param.ParameterBaseMessage.ParameterBaseId && m.is_enabled);
                            // Rows written by CreateQualityDefinitions set is_eligible_base_field
                            // to true, so their own data fields pass this check.
                            var trustedDataField = dbContext.quality_data_field_def
                                .Any(m => m.quality_data_field_def_id == param.ParameterBaseDataField.ParameterBaseId && m.is_eligible_base_field);
                            isValid &= trustedMessage & trustedDataField;
                            break;
                        case (int)QualityInputCategories.TimeServer:
                            //only time server for now
                            var foundItems = currentConfiguration.ConfigModels.Select(s => s.Value).Where(v => v is TimeServerModel).ToList();
                            // Time server parameters carry their reference in ParameterBaseDevice,
                            // not in the message base.
                            var foundDevice = foundItems.Any(m => m.ID == param.ParameterBaseDevice.ParameterBaseId && m.IsEnabledAllOwners);
                            isValid &= foundDevice;
                            break;
                        default:
                            // An unrecognised category makes the whole definition invalid.
                            isValid = false;
                            break;
                    }
                }
            }

            return isValid;
        }

        /// Updates the given quality definitions in the database.
        public void UpdateQualityDefinitions(IEnumerable<QualityDefinition> definitions)
        {
            // The public wrappers share one pattern: new context, list overload, then a single
            // SaveChanges, so each call saves its whole batch at once.
            using (callarelEntities dbContext = new callarelEntities())
            {
                // ToList enumerates the input once before the overload works with it.
                UpdateQualityDefinitions(definitions.ToList(), dbContext);
                // Save changes
                dbContext.SaveChanges();
            }
        }

        /// Updates or creates the quality definitions
        /// <param name="definitions">The quality definitions to update or create</param>
        public void UpdateOrCreateQualityDefinitions(IEnumerable<QualityDefinition> definitions)
        {
            using (callarelEntities dbContext = new callarelEntities())
            {
                UpdateOrCreateQualityDefinitions(definitions.ToList(), dbContext);
                // Save changes
                dbContext.SaveChanges();
            }
        }

        /// Create the new quality definitions
        public void CreateQualityDefinitions(IEnumerable<QualityDefinition> definitions)
        {
            using (callarelEntities dbContext = new callarelEntities())
            {
                // Rows added by the overload are only written when SaveChanges runs on the next
                // line.
                CreateQualityDefinitions(definitions.ToList(), dbContext);
                // Save changes
                dbContext.SaveChanges();
            }
        }

        /// Deleted given quality definitions.
        public void DeleteQualityDefinitions(IEnumerable<QualityDefinition> definitions)
        {
            using (callarelEntities dbContext = new callarelEntities())
            {
                DeleteQualityDefinitions(definitions.ToList(), dbContext);
                // Save changes
                dbContext.SaveChanges();
            }
        }

        /// Deleted given quality definitions.
        private void DeleteQualityDefinitions(List<QualityDefinition> definitions, callarelEntities context)
        {
            // An empty input returns early so no queries are built.
            if (!definitions.Any())
            {
                return;
            }
            // Duplicate definitions only repeat an ID, and Contains still matches each row once.
            List<Guid> ids = new List<Guid>();
            foreach (var def in definitions)
            {
                ids.Add(def.QualityDefinitionId);
            }

            // These queries are deferred and turn into an IN filter on the ID list. They run only
            // when RemoveRange enumerates them.
            var definitionQuery = context.quality_definition.Where(q => ids.Contains(q.quality_definition_id));
            var dataFieldQuery = context.quality_data_field_def.Where(q => ids.Contains(q.quality_definition_id));
            var parameterQuery = context.quality_parameter.Where(q => ids.Contains(q.quality_definition_id));
            var argumentQuery = context.quality_function_argument.Where(q => ids.Contains(q.quality_definition_id));
            var alertQuery = context.quality_alert.Where(q => ids.Contains(q.quality_definition_id));
            var logQuery = context.quality_log.Where(q => ids.Contains(q.quality_definition_id));

            //Remove these in order due to foreign keys
            context.quality_function_argument.RemoveRange(argumentQuery);
            context.quality_parameter.RemoveRange(parameterQuery);
            context.quality_alert.RemoveRange(alertQuery);
            context.quality_data_field_def.RemoveRange(dataFieldQuery);
            // Log rows are also removed before their definitions, so nothing referencing a
            // definition ID is left in this set of tables.
            context.quality_log.RemoveRange(logQuery);
            // Removals are only marked on the context; the calling wrapper's SaveChanges issues
            // the deletes.
            context.quality_definition.RemoveRange(definitionQuery);
        }

        /// Creates the given quality definitions
        private void CreateQualityDefinitions(List<QualityDefinition> definitions, callarelEntities context)
        {
            // An empty input adds nothing to the context.
            if (!definitions.Any())
            {
                return;
            }
            foreach (QualityDefinition def in definitions)
            {
                // Arguments, alerts and data fields take this ID, while parameter rows copy the ID
                // stored on each parameter object.
                Guid defId = def.QualityDefinitionId;

                var parameters = new List<quality_parameter>();
                foreach (var param in def.QualityParameters)
                {
                    // parameter_input_id depends on the category. DataField and QualityDataField
                    // store the data field ID, TimeServer stores the device ID, and every other
                    // category stores the message ID. For example, a range parameter stores
                    // dataField.ID, and an NMEA parameter stores the message definition ID.
                    var parameter = new quality_parameter()
                    {
                        quality_parameter_id = param.QualityParameterId,
                        quality_function_parameter_id = param.QualityFunctionParameterId,
                        quality_definition_id = param.QualityDefinitionId,
                        quality_parameter_name = param.ParameterDisplayName,
                        quality_input_category_id = param.QualityInputCategory.QualityInputCategoryId,
                        parameter_input_id =
                            param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.DataField
                            || param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.QualityDataField
                                ? param.ParameterBaseDataField.ParameterBaseId
                                : param.QualityInputCategory.QualityInputCategoryId == (int)QualityInputCategories.TimeServer
                                  ? param.ParameterBaseDevice.ParameterBaseId
                                  : param.ParameterBaseMessage.ParameterBaseId
                    };
                    parameters.Add(parameter);
                }

                var arguments = new List<quality_function_argument>();
                foreach (var arg in def.QualityFunctionArguments)
                {
                    // Arguments get a new ID on every create. The null-conditional leaves the
                    // severity null when an argument has no severity.
                    var argument = new quality_function_argument()
                    {
                        quality_function_argument_id = Guid.NewGuid(),
                        quality_definition_id = defId,
                        quality_argument_value = arg.ArgumentValue,
                        units_id = arg.ParameterUnitsBase.UnitsId,
                        quality_function_parameter_id = arg.FunctionParameterId,
                        quality_severity_id = arg.QualitySeverity?.QualitySeverityId
                    };
                    arguments.Add(argument);
                }

                var alerts = new List<quality_alert>();
                foreach (var alert in def.QualityAlerts)
                {
                    // Alerts get a new ID and are tied to the definition through defId.
                    var qualityAlert = new quality_alert()
                    {
                        quality_alert_id = Guid.NewGuid(),
                        quality_definition_id = defId,
                        alert_parameter = alert.AlertParameter,
                        quality_alert_type_id = alert.QualityAlertType.QualityAlertTypeId
                    };
                    alerts.Add(qualityAlert);
                }

                var datafields = new List<quality_data_field_def>();
                foreach (var dataField in def.QualityDatafields)
                {
                    // Data field rows keep the caller's ID, use Units.None and inherit the
                    // definition's ship_id.
                    var df = new quality_data_field_def()
                    {
                        quality_data_field_def_id = dataField.QualityDatafieldId,
                        display_order = dataField.DisplayOrder,
                        units_id = (int)Units.None,
                        display_name = dataField.DisplayName.Length <= MaxLengthDisplayName 
                            ? dataField.DisplayName : dataField.DisplayName.Substring(0, MaxLengthDisplayName),
                        is_eligible_base_field = true,
                        data_field_cat_id = dataField.DataFieldCategoryId,
                        quality_definition_id = defId,
                        data_field_position = dataField.DataFieldPosition,
                        ship_id = def.ShipID,
                        calc_result_name = dataField.CalcResultName.Length <= MaxLengthDisplayName
                            ? dataField.CalcResultName : dataField.CalcResultName.Substring(0, MaxLengthDisplayName),
                        time_value_format_id = null
                    };
                    datafields.Add(df);
                }

                // The child lists are assigned through navigation properties, so adding this one
                // entity brings all its parameter, argument, alert and data field rows with it.
                quality_definition newDef = new quality_definition()
                {
                    quality_definition_id = defId,
                    display_name = def.DisplayName.Length <= MaxLengthDisplayName ? def.DisplayName : def.DisplayName.Substring(0, MaxLengthDisplayName),
                    quality_expression = def.QualityExpression,
                    quality_function_id = def.QualityFunctionId,
                    quality_parameter = parameters,
                    quality_function_argument = arguments,
                    quality_alert = alerts,
                    ship_id = def.ShipID,
                    is_system = def.IsSystem,
                    is_enabled = def.IsEnabled,
                    is_logged = def.IsLogged,
                    quality_data_field_def = datafields
                };
                // The definition is only attached here; the calling wrapper's SaveChanges inserts
                // the whole graph.
                context.quality_definition.Add(newDef);
            }
        }
    }
}
