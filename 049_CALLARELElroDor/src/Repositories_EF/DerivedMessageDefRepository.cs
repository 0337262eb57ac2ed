/*
 * Loads derived message definitions from Entity Framework and stages their changes. Each
 * definition is a derived_message_def row tied to a parent message_definition row, with child
 * calculation_parameter and calculation_function_argument rows. Reads open and dispose their own
 * context and map entities to models through the private GetModelFromEntities, which uses the base
 * class populate helpers and the _reference lookups. Add, Edit and Delete only set entity states
 * on a context the caller passes in, and nothing here calls SaveChanges. Add and Edit share
 * transferDataToEntities, which copies scalar fields and diffs the model's parameter and argument
 * lists against the tracked children by ID.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class DerivedMessageDefRepository : ConfigModelRepository<DerivedMessageDefModel, callarelEntities>
    {
        //---------------------------------------------------------------------
        //--static declarations
        //---------------------------------------------------------------------
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        //---------------------------------------------------------------------
        //--public interface methods
        //---------------------------------------------------------------------
        public DerivedMessageDefRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository)
        {
        }

        /// <summary>
        /// Returns one model for each derived definition whose parent message_definition has the
        /// current ship ID, or an empty list when none match; Include loads each parent in the same
        /// query so the mapper can read message_definition.
        /// </summary>
        protected override List<DerivedMessageDefModel> GetAggregateCollection()
        {
            // The context is disposed when this block ends, so all mapping happens inside it.
            using (var context = new callarelEntities())
            {
                //first, load all DerivedMessageDefinition objects for the current ship from the database
                var shipID = _appSettings.GetCurrentShipID();
                List<derived_message_def> derivedMessageDefEntities =
                    context.derived_message_def
                           .Include(e => e.message_definition)
                           .Where(e => e.message_definition.ship_id == shipID).ToList();

                //then create model objects from each one
                var models = new List<DerivedMessageDefModel>();
                foreach (var derivedMessageDefEntity in derivedMessageDefEntities)
                {
                    // Uses the overload that takes an entity, so no second lookup is made for each
                    // row.
                    models.Add(GetModelFromEntities(derivedMessageDefEntity));
                }

                return models;
            }
        }
        /// <summary>
        /// Fetches one definition by primary key and returns null when no row has that ID, instead
        /// of throwing.
        /// </summary>
        protected override DerivedMessageDefModel GetModelFromEntities(Guid id)
        {
            using (var context = new callarelEntities())
            {
                //load the target DerivedMessageDefinition object from the database
                derived_message_def derivedMessageDefEntity = context.derived_message_def.Find(id);
                if (derivedMessageDefEntity is null) return null;

                //create a model object from the loaded DerivedMessageDefinition
                return GetModelFromEntities(derivedMessageDefEntity);
            }
        }
        /// <summary>
        /// Builds a model from an entity that is already loaded; it reads the message_definition
        /// navigation and relies on sentence_label_id and any function_id being keys in the
        /// _reference lookups.
        /// </summary>
        private DerivedMessageDefModel GetModelFromEntities(derived_message_def derivedMessageDefEntity)
        {
            var model = new DerivedMessageDefModel();

            //populate the parent ConfigModel properties
            populateConfigModelProperties(model, derivedMessageDefEntity.message_definition);

            //populate the parent MessageDefinitionModel properties
            populateMessageDefinitionModelProperties(model, derivedMessageDefEntity.message_definition);

            //populate the DerivedMessageDefinitionModel properties
            model.SentenceLabel = (RefModel)_reference.SentenceLabels[derivedMessageDefEntity.sentence_label_id];

            //if the derived message is defined using an equation
            model.CalculationExpression = derivedMessageDefEntity.calculation_expression;

            //if the derived message is defined using a calculation function
            model.IsEquation = (derivedMessageDefEntity.calculation_function is null);
            // A null function_id gives a null CalculationFunction; any other value is looked up in
            // the reference data.
            model.CalculationFunction = (derivedMessageDefEntity.function_id is null) ? null : _reference.CalculationFunctions[derivedMessageDefEntity.function_id.Value];

            return model;
        }
        /// <summary>
        /// Stages a new definition by marking a fresh parent message_definition and a derived row
        /// as Added in the caller's context.
        /// </summary>
        public override void Add(DerivedMessageDefModel item, callarelEntities context)
        {
            //add the new DerivedMessageDefinition object to the database
            _logger.Trace("Adding DerivedMessageDefModel with ID {0}.", item.ID);

            //create a new object and populate it with data
            var derivedMessageDefEntity = new derived_message_def();
            // The parent is set before the transfer so that transferDataToEntities fills this new
            // object instead of calling Find with the default message_definition_id of an unsaved
            // row.
            derivedMessageDefEntity.message_definition = new message_definition();
            transferDataToEntities(item, derivedMessageDefEntity, context);

            //write the new object to the database
            context.message_definition.Add(derivedMessageDefEntity.message_definition);
            // The parent is added first, and both end up in the same context, so one save inserts
            // them together.
            context.derived_message_def.Add(derivedMessageDefEntity);
        }
        /// <summary>
        /// Acts as an upsert: an ID that is not found falls back to Add, so callers need not check
        /// first whether the row exists.
        /// </summary>
        public override void Edit(DerivedMessageDefModel item, callarelEntities context)
        {
            _logger.Trace("Editing DerivedMessageDefModel with ID {0}.", item.ID);

            //find the existing DerivedMessageDefinition object in the database
            derived_message_def derivedMessageDefEntity = context.derived_message_def.Find(item.ID);
            if (derivedMessageDefEntity is null)
            {
                _logger.Trace("DerivedMessageDefModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            //update its property values
            transferDataToEntities(item, derivedMessageDefEntity, context);

            //update its entity state
            context.Entry(derivedMessageDefEntity.message_definition).State = EntityState.Modified;
            // Setting Modified on both rows makes the save write every column of each row, not
            // just the columns that changed.
            context.Entry(derivedMessageDefEntity).State = EntityState.Modified;
        }
        /// <summary>
        /// Stages the removal of the derived row, its parent message_definition, and its parameter
        /// and argument children; an unknown ID is ignored.
        /// </summary>
        public override void Delete(DerivedMessageDefModel item, callarelEntities context)
        {
            _logger.Trace("Deleting DerivedMessageDefModel with ID {0}.", item.ID);

            //return immediately if the item to be deleted is not in the database
            derived_message_def derivedMessageDefEntity = context.derived_message_def.Find(item.ID);
            if (derivedMessageDefEntity is null) return;

            //retrieve the MessageDefinition parent object
            if (derivedMessageDefEntity.message_definition is null)
            {
                // Loads the parent by its stored key when the navigation is empty, but leaves one
                // that is already marked Deleted in this context unattached so it is not handled
                // twice.
                message_definition messageDefinitionEntity = context.message_definition.Find(derivedMessageDefEntity.message_definition_id);
                if (messageDefinitionEntity is object && (context.Entry(messageDefinitionEntity).State != EntityState.Deleted))
                {
                    derivedMessageDefEntity.message_definition = messageDefinitionEntity;
                }
            }

            //mark the parent MessageDefinition model properties for deletion
            if (derivedMessageDefEntity.message_definition is object)
            {
                // The parent's ascii_character1 relationships are cleared before the parent itself
                // is marked Deleted.
                derivedMessageDefEntity.message_definition.ascii_character1.Clear();
                context.Entry(derivedMessageDefEntity.message_definition).State = EntityState.Deleted;
            }

            //mark each child CalculationParameter object value for deletion
            foreach (var child in derivedMessageDefEntity.calculation_parameter.ToList())
            {
                // The ToList in the loop header takes a copy, so the loop does not walk the live
                // navigation collection while child states change.
                context.Entry(child).State = EntityState.Deleted;
            }

            //mark each child CalculationFunctionArgument object value for deletion
            foreach (var arg in derivedMessageDefEntity.calculation_function_argument.ToList())
            {
                context.Entry(arg).State = EntityState.Deleted;
            }

            //mark the DerivedMessageDefinition object itself for deletion
            context.Entry(derivedMessageDefEntity).State = EntityState.Deleted;
        }

        //---------------------------------------------------------------------
        //--private methods
        //---------------------------------------------------------------------
        private void transferDataToEntities(DerivedMessageDefModel item, derived_message_def dbItem, callarelEntities context)
        {
            //copy the message definition model to the message definition object
            if (dbItem.message_definition is null)
            {
                // Edit can arrive with the parent not loaded; Find fetches it by the stored
                // foreign key.
                dbItem.message_definition = context.message_definition.Find(dbItem.message_definition_id);
            }
            transferMessageDefModelToMessageDefEntity(item, dbItem.message_definition, context);

            //copy the derived message def model to the derived message def object
            dbItem.sentence_label_id = item.SentenceLabel.ID;
            dbItem.calculation_expression = item.CalculationExpression;
            // A null CalculationFunction is stored as a null function_id; function_id is assigned
            // again further down from CalculationFunctionId.
            dbItem.function_id = (item.CalculationFunction is null) ? (int?)null : item.CalculationFunction.ID;

            // Projects the tracked parameter rows into models keyed by CalculationParameterID, so
            // they can be compared with the incoming list; a duplicate ID in either list makes
            // ToDictionary throw ArgumentException.
            var existingParams = dbItem.calculation_parameter.Select(p => new CalculationParameterModel
            {
                CalculationParameterID = p.calculation_parameter_id,
                ParameterBaseDataFieldDef = new DelimitedDataFieldDefModel() { ID = p.data_field_def_id },
                ParameterBaseDataFieldDefId = p.data_field_def_id,
                ParameterName = p.parameter_name,
                DataFieldPosition = p.parameter_data_field_position,
                IsSeries = p.is_series,
                IsComputeOnUpdate = p.is_compute_on_update,
                DisplayOrder = p.display_order,
                FunctionParameterId = p.function_parameter_id,
                ParameterPosition = p.calculation_function_parameter?.parameter_position ?? 0,
            }).ToDictionary(m => m.CalculationParameterID);
            // A null CalculationParameters list is treated as empty, which puts every existing
            // parameter into the remove set.
            var newParams = item.CalculationParameters?.ToDictionary(p => p.CalculationParameterID) ?? new Dictionary<Guid, CalculationParameterModel>();
            var paramsToAdd = newParams.Values.Where(p => !existingParams.ContainsKey(p.CalculationParameterID)).ToList();
            var paramsToRemove = existingParams.Values.Where(p => !newParams.ContainsKey(p.CalculationParameterID)).ToList();
            var remainingParams = existingParams.Values.ToList();
            // Unchanged parameters are incoming ones equal to an existing one under
            // CalculationParameterModelEqualityComparer, and updates are incoming ones that are
            // neither unchanged nor new. Example: with existing {A, B} and incoming {B', C}, where
            // the comparer finds B' different from B, C is added, A is removed and B' is updated.
            var paramsToKeepUnchanged = newParams.Values.Intersect(remainingParams, new CalculationParameterModelEqualityComparer()).ToList();
            var paramsToUpdate = newParams.Values.Except(paramsToKeepUnchanged, new CalculationParameterModelEqualityComparer()).Except(paramsToAdd, new CalculationParameterModelEqualityComparer()).ToList();
            foreach (var param in paramsToRemove)
            {
                // The IDs to remove all come from this collection, so First finds each row.
                var dbParameter = dbItem.calculation_parameter.First(p => p.calculation_parameter_id == param.CalculationParameterID);
                dbItem.calculation_parameter.Remove(dbParameter);
                // The row is taken out of the navigation collection and the DbSet and then forced
                // to Deleted, so the save deletes it instead of only unlinking it from the parent.
                context.calculation_parameter.Remove(dbParameter);
                context.Entry(dbParameter).State = EntityState.Deleted;
            }
            foreach (var param in paramsToUpdate)
            {
                // Expects the ID to be in the tracked collection; if it is not, First throws
                // InvalidOperationException.
                var dbParameter = dbItem.calculation_parameter.First(p => p.calculation_parameter_id == param.CalculationParameterID);
                dbParameter.data_field_def_id = param.ParameterBaseDataFieldDefId;
                dbParameter.parameter_name = param.ParameterName;
                dbParameter.parameter_data_field_position = param.DataFieldPosition;
                dbParameter.is_series = param.IsSeries;
                dbParameter.is_compute_on_update = param.IsComputeOnUpdate;
                dbParameter.display_order = param.DisplayOrder;
                dbParameter.function_parameter_id = param.FunctionParameterId;
                context.Entry(dbParameter).State = EntityState.Modified;
            }
            foreach (var param in paramsToAdd)
            {
                // A new row keeps the model's own CalculationParameterID and takes item.ID as its
                // message_definition_id.
                var dbParameter = new calculation_parameter
                {
                    calculation_parameter_id = param.CalculationParameterID,
                    message_definition_id = item.ID,
                    data_field_def_id = param.ParameterBaseDataFieldDefId,
                    parameter_name = param.ParameterName,
                    parameter_data_field_position = param.DataFieldPosition,
                    is_series = param.IsSeries,
                    is_compute_on_update = param.IsComputeOnUpdate,
                    display_order = param.DisplayOrder,
                    function_parameter_id = param.FunctionParameterId
                };
                // The row is marked Added before it is linked into the parent's collection.
                context.Entry(dbParameter).State = EntityState.Added;
                dbItem.calculation_parameter.Add(dbParameter);
            }

            // Function arguments are diffed the same way as parameters; projecting the existing
            // rows resolves FunctionParameter and Units through _reference and relies on every
            // stored function_parameter_id and units_id being present there.
            var existingArgs = dbItem.calculation_function_argument.Select(a => new CalculationFunctionArgumentModel
            {
                CalcFunctionArgumentID = a.calculation_function_argument_id,
                FunctionParameter = _reference.CalculationFunctionParameters[a.function_parameter_id],
                ArgumentValue = a.argument_value,
                Units = _reference.Units[a.units_id]
            }).ToDictionary(m => m.CalcFunctionArgumentID);
            // A null CalcFunctionArguments list counts as empty, so every existing argument is
            // removed.
            var newArgs = (item.CalcFunctionArguments == null) ? new Dictionary<Guid, CalculationFunctionArgumentModel>() : item.CalcFunctionArguments.ToDictionary(a => a.CalcFunctionArgumentID);
            var argsToAdd = newArgs.Values.Where(a => !existingArgs.ContainsKey(a.CalcFunctionArgumentID)).ToList();
            var argsToRemove = existingArgs.Values.Where(a => !newArgs.ContainsKey(a.CalcFunctionArgumentID)).ToList();
            var remainingArgs = existingArgs.Values.ToList();
            var argsToKeepUnchanged = newArgs.Values.Intersect(remainingArgs, new CalcFunctionArgModelEqualityComparer()).ToList();
            var argsToUpdate = newArgs.Values.Except(argsToKeepUnchanged, new CalcFunctionArgModelEqualityComparer()).Except(argsToAdd, new CalcFunctionArgModelEqualityComparer()).ToList();
            // Links the derived row to the model ID and overwrites the function_id set earlier
            // from CalculationFunction with CalculationFunctionId.
            dbItem.message_definition_id = item.ID;
            dbItem.function_id = item.CalculationFunctionId;
            foreach (var arg in argsToAdd)
            {
                var dbArg = new calculation_function_argument
                {
                    calculation_function_argument_id = arg.CalcFunctionArgumentID,
                    message_definition_id = item.ID,
                    function_parameter_id = arg.FunctionParameterId,
                    argument_value = arg.ArgumentValue,
                    units_id = arg.FunctionParameterUnitsId
                };
                // Unlike new parameters, no entity state is set here, so new arguments are picked
                // up through the parent's collection when the context detects changes or adds the
                // parent.
                dbItem.calculation_function_argument.Add(dbArg);
            }
            foreach (var arg in argsToRemove)
            {
                var dbArg = dbItem.calculation_function_argument.First(a => a.calculation_function_argument_id == arg.CalcFunctionArgumentID);
                // Removed arguments are marked Deleted but stay in the navigation collection.
                context.Entry(dbArg).State = EntityState.Deleted;
            }
            foreach (var arg in argsToUpdate)
            {
                // Expects the argument ID to be in the tracked collection; First throws if it is
                // missing.
                var dbArg = dbItem.calculation_function_argument.First(a => a.calculation_function_argument_id == arg.CalcFunctionArgumentID);
                dbArg.function_parameter_id = arg.FunctionParameterId;
                dbArg.argument_value = arg.ArgumentValue;
                dbArg.units_id = arg.FunctionParameterUnitsId;
                context.Entry(dbArg).State = EntityState.Modified;
            }
        }
    }
}
