/*
 * Reconciles stored quality definitions with an incoming list of models through Entity Framework.
 * SaveQualityDefinitions loads one page of stored definitions of one system flag, deletes those
 * absent from the incoming list, creates new ones and passes the remainder to
 * UpdateQualityDefinitions. That method copies scalar fields and then walks each child collection;
 * UpdateQualityDataFields adds, deletes or modifies data field rows. All of these changes are
 * staged on one shared context, and the caller commits them with a single SaveChanges. The
 * remaining members open their own short-lived context for lookups and reads.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCModel;
using CALLAREL.QAQCModel.Definitions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.QAQCDefinitionRepositories
{
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        /// <summary>
        /// Stages field changes on tracked entities in the given context without saving; the caller
        /// must call SaveChanges.
        /// </summary>
        private void UpdateQualityDefinitions(List<QualityDefinition> definitions, callarelEntities context)
        {
            if (!definitions.Any())
            {
                return;
            }

            foreach (var qualityDefinition in definitions)
            {
                var qualityDefinitionId = qualityDefinition.QualityDefinitionId;

                // Every model must already have a stored row; one unknown id aborts the whole
                // batch with an exception before anything is saved.
                var qualityDefinitionEntity = context.quality_definition.FirstOrDefault(q => q.quality_definition_id == qualityDefinitionId);
                if (qualityDefinitionEntity == null)
                {
                    throw new Exception("Error updating Quality Control Definition");
                }

                // Parameter and argument rows belong to a specific function, so switching function
                // marks them all for deletion. The child updates below run after this.
                if (qualityDefinitionEntity.quality_function_id != qualityDefinition.QualityFunctionId)
                {
                    qualityDefinitionEntity.quality_function_id = qualityDefinition.QualityFunctionId;

                    var parameters = context.quality_parameter.Where(q => q.quality_definition_id == qualityDefinitionEntity.quality_definition_id);
                    var arguments = context.quality_function_argument.Where(q => q.quality_definition_id == qualityDefinitionEntity.quality_definition_id);
                    context.quality_function_argument.RemoveRange(arguments);
                    context.quality_parameter.RemoveRange(parameters);
                }

                qualityDefinitionEntity.quality_expression = qualityDefinition.QualityExpression;
                // Names longer than MaxLengthDisplayName are cut to that length, so one character
                // over loses its last character. A null DisplayName would throw here.
                qualityDefinitionEntity.display_name = qualityDefinition.DisplayName.Length <= MaxLengthDisplayName ? qualityDefinition.DisplayName : qualityDefinition.DisplayName.Substring(0, MaxLengthDisplayName);
                qualityDefinitionEntity.is_enabled = qualityDefinition.IsEnabled;
                qualityDefinitionEntity.is_logged = qualityDefinition.IsLogged;
                qualityDefinitionEntity.is_system = qualityDefinition.IsSystem;
                qualityDefinitionEntity.display_order = qualityDefinition.DisplayOrder;
                qualityDefinitionEntity.comment = qualityDefinition.Comment;

                // These run after the scalar copy and the possible purge above, each working on
                // the same tracked entity.
                this.UpdateQualityDataFields(qualityDefinitionEntity, qualityDefinition, context);
                this.UpdateQualityParameters(qualityDefinitionEntity, qualityDefinition, context);
                this.UpdateQualityAlerts(qualityDefinitionEntity, qualityDefinition, context);
                this.UpdateQualityArguments(qualityDefinitionEntity, qualityDefinition, context);
            }
        }

        /// <summary>
        /// Matches incoming data fields to the entity's children by QualityDatafieldId.
        /// ToDictionary throws if either side holds duplicate ids.
        /// </summary>
        private void UpdateQualityDataFields(quality_definition qualityDefinitionEntity, QualityDefinition qualityDefinitionModel, callarelEntities context)
        {
            var existingDataFields = qualityDefinitionEntity.quality_data_field_def.Select(p => new QualityDatafield(p)).ToDictionary(m=> m.QualityDatafieldId);
            var newDataFields = qualityDefinitionModel.QualityDatafields?.ToDictionary(p => p.QualityDatafieldId) ?? new Dictionary<Guid, QualityDatafield>();

            // Incoming fields whose id has no stored child; the loop at 78 creates a new row for
            // each.
            var datafieldsToRemove = newDataFields.Values.Where(p => !existingDataFields.ContainsKey((p.QualityDatafieldId))).ToList();
            // Stored children whose id is absent from the incoming list; the loop at 69 deletes
            // each.
            var unchangedDataFields = existingDataFields.Values.Where(p => !newDataFields.ContainsKey((p.QualityDatafieldId))).ToList();
            var existingQualityDataFields = existingDataFields.Values.ToList();
            var dataFieldsToUpdate = newDataFields.Values.Intersect(existingQualityDataFields, new QualityDataFieldComparer()).ToList();
            // Incoming fields left after dropping those the comparer matches to a stored child and
            // those with no stored id. Every one therefore has an id already present, so First at
            // 98 finds it.
            var dataFieldsToAdd = newDataFields.Values.Except(dataFieldsToUpdate, new QualityDataFieldComparer()).Except(datafieldsToRemove, new QualityDataFieldComparer()).ToList();
            

            foreach (var dataField in unchangedDataFields)
            {
                var childToRemove = qualityDefinitionEntity.quality_data_field_def.First(p => p.quality_data_field_def_id == dataField.QualityDatafieldId);

                // The row is marked Deleted in the context and also detached from the parent
                // collection, so later code sees the collection without it.
                context.Entry(childToRemove).State = System.Data.Entity.EntityState.Deleted;
                qualityDefinitionEntity.quality_data_field_def.Remove(childToRemove);
                context.quality_data_field_def.Remove(childToRemove);
            }

            foreach (var dataField in datafieldsToRemove)
            {
                // No id is set here, and CalcResultName, like DisplayName, must be non-null for
                // the length check.
                var quality_data_field_def = new quality_data_field_def()
                {
                    display_name = dataField.DisplayName.Length <= MaxLengthDisplayName ? dataField.DisplayName : dataField.DisplayName.Substring(0, MaxLengthDisplayName),
                    ship_id = qualityDefinitionModel.ShipID,
                    calc_result_name = dataField.CalcResultName.Length <= MaxLengthDisplayName ? dataField.CalcResultName : dataField.CalcResultName.Substring(0, MaxLengthDisplayName),
                    display_order = dataField.DisplayOrder,
                    data_field_cat_id = dataField.DataFieldCategoryId,
                    quality_definition_id = qualityDefinitionModel.QualityDefinitionId,
                    data_field_position = dataField.DataFieldPosition,
                };

                context.Entry(quality_data_field_def).State = System.Data.Entity.EntityState.Added;
                qualityDefinitionEntity.quality_data_field_def.Add(quality_data_field_def);
            }
            

            foreach (var dataField in dataFieldsToAdd)
            {
                var childToUpdate = qualityDefinitionEntity.quality_data_field_def.First(p => p.quality_data_field_def_id == dataField.QualityDatafieldId);
                childToUpdate.display_name = dataField.DisplayName.Length <= MaxLengthDisplayName ? dataField.DisplayName : dataField.DisplayName.Substring(0, MaxLengthDisplayName);
                childToUpdate.ship_id = qualityDefinitionModel.ShipID;
                childToUpdate.calc_result_name = dataField.CalcResultName.Length <= MaxLengthDisplayName ? dataField.CalcResultName : dataField.CalcResultName.Substring(0, MaxLengthDisplayName);
                childToUpdate.display_order = dataField.DisplayOrder;
                childToUpdate.data_field_cat_id = dataField.DataFieldCategoryId;
                childToUpdate.quality_definition_id = qualityDefinitionModel.QualityDefinitionId;
                childToUpdate.data_field_position = dataField.DataFieldPosition;
                // The time value format is cleared on every rewritten child, whatever it held
                // before.
                childToUpdate.time_value_format_id = null;
                context.Entry(childToUpdate).State = System.Data.Entity.EntityState.Modified;
            }
        }

        /// <summary>
        /// Uses its own context, so it reads the database rather than the caller's pending changes.
        /// It returns Guid.Empty for a null argument or an id with no stored row.
        /// </summary>
        private Guid GetOwnerId(QualityDatafield qualityDatafield)
        {
            if (qualityDatafield != null)
            {
                using (var context = new callarelEntities())
                {
                    var existingTimeValueAlert = context.quality_data_field_def?.Find(qualityDatafield.QualityDatafieldId);

                    if (existingTimeValueAlert != null)
                    {
                        return existingTimeValueAlert.quality_definition_id;
                    }
                }
            }

            return Guid.Empty;
        }

        public bool IsMessageDefIdInQAQC(Guid messageDefId, List<QualityDefinition> existingModelsDiction)
        {          
            // Flattens the parameters of every given definition. A definition with null
            // QualityParameters, or a parameter with null ParameterBaseMessage, would throw.
            if (existingModelsDiction.SelectMany(q => q.QualityParameters).Any(s => s.ParameterBaseMessage.ParameterBaseId == messageDefId))
            {
                return true;
            }            

            return false;
        }

        /// <summary>
        /// Only the selected page is reconciled: stored definitions outside it, or with the other
        /// IsSystem value, are never deleted or updated.
        /// </summary>
        public void SaveQualityDefinitions(List<QualityDefinition> savedModels, int page, int pageSize, bool isSystem)
        {
            using (var context = new callarelEntities())
            {
                // RequestQualityDefinitions returns a materialized list, so the filter and paging
                // below run in memory.
                IEnumerable<QualityDefinition> queryable = RequestQualityDefinitions(context).Where(d => d.IsSystem.Equals(isSystem));

                if (page > 0 && pageSize > 0)
                {
                    if (page > 0)
                    {
                        // Pages are 1-based: page 3 with pageSize 10 skips 20 and takes 10. If
                        // either value is zero or negative, the whole filtered set is used.
                        queryable = queryable.Skip((page - 1) * pageSize);
                    }

                    queryable = queryable.Take(pageSize);
                }

                var existingModelsDiction = queryable.ToDictionary(d => d.QualityDefinitionId);

                // A null list is treated as empty, so every stored definition on the page is
                // deleted.
                if (savedModels == null)
                {
                    savedModels = new List<QualityDefinition>();
                }

                var savedModelsDictionary = savedModels.ToDictionary(d => d.QualityDefinitionId);

                var qualityDefinitionsToOmit = existingModelsDiction.Values.Where(p => !savedModelsDictionary.ContainsKey(p.QualityDefinitionId)).ToList();
                DeleteQualityDefinitions(qualityDefinitionsToOmit, context);

                var qualityDefinitionsToAdd = savedModels.Where(p => !existingModelsDiction.ContainsKey(p.QualityDefinitionId)).ToList();
                CreateQualityDefinitions(qualityDefinitionsToAdd, context);

                // Incoming models that QualityDefinitionComparer matches to a stored one are set
                // aside. What is left, minus the newly created ones, goes to
                // UpdateQualityDefinitions.
                var qualityDefinitionsToUpdate = savedModelsDictionary.Values.Intersect(existingModelsDiction.Values, new QualityDefinitionComparer()).ToList();
                var unchangedQualityDefinitions = savedModelsDictionary.Values.Except(qualityDefinitionsToUpdate, new QualityDefinitionComparer()).Except(qualityDefinitionsToAdd, new QualityDefinitionComparer()).ToList();
                this.UpdateQualityDefinitions(unchangedQualityDefinitions, context);

                // Deletes, inserts and updates from all steps above are committed in this one
                // call.
                context.SaveChanges();
            }
        }
        /// <summary>
        /// The list is fully built before the context is disposed, so it stays usable afterwards.
        /// </summary>
        public List<QualityDefinition> RequestQualityDefinitions()
        {
            using (var context = new callarelEntities())
            {
                return RequestQualityDefinitions(context);
            }
        }

        /// <summary>
        /// Each read opens a new context and queries again, so repeated access costs a database
        /// round trip every time.
        /// </summary>
        public List<QualityDefinition> QualityDefinitions
        {
            get
            {
                using (var context = new callarelEntities())
                {
                    return RequestQualityDefinitions(context);
                }
            }
        }
    }
}
