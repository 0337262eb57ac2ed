/*
 * Maps delimited data-field definitions for the current ship between database entities and
 * configuration models. A read loads each delimited row with its parent data_field_definition and
 * its code translations. It builds a model from shared properties on the parent plus positions and
 * translations on the row. Add, Edit and Delete only set entity states on a context the caller
 * passes in and never save, so the caller's save decides when changes reach the database. Add and
 * Edit both go through transferDataToEntities, which also reconciles the translation collection by
 * CodeTranslationID.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using NLog;
using CALLAREL.ElroDor.Helpers;

namespace CALLAREL.ElroDor.Repositories_EF
{
	internal sealed class DelimitedDataFieldDefRepository : ConfigModelRepository<DelimitedDataFieldDefModel, callarelEntities>
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public DelimitedDataFieldDefRepository(IAppSettingsRepository appSettingsRepository)
			: base(appSettingsRepository) { }

		#region Get Methods

		/// <summary>
		/// Opens its own short-lived context and filters on the parent's ship_id. Include pulls the
		/// parent and the translations in the same query, because GetModelFromEntities reads both
		/// for each row.
		/// </summary>
		protected override List<DelimitedDataFieldDefModel> GetAggregateCollection()
		{
			using (callarelEntities context = new callarelEntities())
			{
				int shipID = _appSettings.GetCurrentShipID();

				List<delimited_data_field_def> delimitedDataFieldDefEntities = context.delimited_data_field_def
					.Include(e => e.data_field_definition)
					.Include(e => e.delimited_data_field_code_translation)
					.Where(e => e.data_field_definition.ship_id == shipID)
					.ToList();

				List<DelimitedDataFieldDefModel> delimitedDataFieldDefs = new List<DelimitedDataFieldDefModel>();
				foreach (delimited_data_field_def delimitedDataFieldDefEntity in delimitedDataFieldDefEntities)
					delimitedDataFieldDefs.Add(GetModelFromEntities(delimitedDataFieldDefEntity));

				return delimitedDataFieldDefs;
			}
		}

		/// <summary>
		/// Looks the row up by data_field_def_id, which is the key it shares with its parent
		/// definition, and returns null when no row matches. Unlike GetAggregateCollection, only
		/// the translations are included here.
		/// </summary>
		protected override DelimitedDataFieldDefModel GetModelFromEntities(Guid id)
		{
			using (callarelEntities context = new callarelEntities())
			{
				delimited_data_field_def delimitedDataFieldDefEntity = context.delimited_data_field_def
					.Include(d => d.delimited_data_field_code_translation)
					.FirstOrDefault(d => d.data_field_def_id == id);
				return delimitedDataFieldDefEntity == null ? null : GetModelFromEntities(delimitedDataFieldDefEntity);
			}
		}

		private DelimitedDataFieldDefModel GetModelFromEntities(delimited_data_field_def delimitedDataFieldDefEntity)
		{
			// This Select is deferred, so the translations are read when ToList runs below, while
			// the caller's context is still open.
			IEnumerable<DelimitedDataFieldCodeTranslationModel> codeTransModels = delimitedDataFieldDefEntity.delimited_data_field_code_translation.Select(getCodeTransModelFromEntity);

			DelimitedDataFieldDefModel model = new DelimitedDataFieldDefModel();
			// Both helpers are inherited and read from the parent definition, not the delimited
			// row, so the parent must be reachable here.
			populateConfigModelProperties(model, delimitedDataFieldDefEntity.data_field_definition);
			populateDataFieldDefModelProperties(model, delimitedDataFieldDefEntity.data_field_definition);

			model.DataFieldPosition = delimitedDataFieldDefEntity.data_field_position;
			model.LatLonDirectionFieldPosition = delimitedDataFieldDefEntity.lat_lon_direction_field_position;
			model.DelimitedDataFieldCodeTranslations = codeTransModels.ToList();

			return model;
		}

		#endregion Get Methods

		#region Add/Edit/Delete Methods

		public override void Add(DelimitedDataFieldDefModel item, callarelEntities context)
		{
			_logger.Trace("Adding DelimitedDataFieldDefModel with ID {0}.", item.ID);
			// A fresh parent is attached at once so transferDataToEntities has a definition to
			// write into and skips its lookup by id.
			delimited_data_field_def delimitedDataFieldDefEntity = new delimited_data_field_def { data_field_definition = new data_field_definition() };
			transferDataToEntities(item, delimitedDataFieldDefEntity, context);
			// The parent and the delimited row are queued together, so one save inserts both.
			context.Set<data_field_definition>().Add(delimitedDataFieldDefEntity.data_field_definition);
			context.Set<delimited_data_field_def>().Add(delimitedDataFieldDefEntity);
		}

		public override void Edit(DelimitedDataFieldDefModel item, callarelEntities context)
		{
			_logger.Trace("Editing DelimitedDataFieldDefModel with ID {0}.", item.ID);
			// Find checks entities already tracked by this context before it queries the database,
			// so a row added earlier on the same context is found here.
			delimited_data_field_def delimitedDataFieldDefEntity = context.delimited_data_field_def.Find(item.ID);
			if (delimitedDataFieldDefEntity == null)
			{
				_logger.Trace("DelimitedDataFieldDefModel with ID {0} is not in the database.  Adding instead.", item.ID);
				Add(item, context);
				return;
			}
			transferDataToEntities(item, delimitedDataFieldDefEntity, context);

			// The parent and the delimited row are both forced to Modified so every column is
			// written, not only the changed ones. Rows still waiting to be inserted stay as added.
			if (context.Entry(delimitedDataFieldDefEntity.data_field_definition).State != EntityState.Added)
				context.Entry(delimitedDataFieldDefEntity.data_field_definition).State = EntityState.Modified;
			if (context.Entry(delimitedDataFieldDefEntity).State != EntityState.Added)
				context.Entry(delimitedDataFieldDefEntity).State = EntityState.Modified;
		}

		public override void Delete(DelimitedDataFieldDefModel item, callarelEntities context)
		{
			_logger.Trace("Deleting DelimitedDataFieldDefModel with ID {0}.", item.ID);
			delimited_data_field_def delimitedDataFieldDefEntity = context.delimited_data_field_def.Find(item.ID);
			if (delimitedDataFieldDefEntity == null)
				return;

			// Snapshots the translations so the loop below does not enumerate the live navigation
			// collection while entity states change.
			List<delimited_data_field_code_translation> transEntities = delimitedDataFieldDefEntity.delimited_data_field_code_translation.ToList();

			// Sometimes the DataFieldDefinition entity object is null
			if (delimitedDataFieldDefEntity.data_field_definition == null)
			{
				// Reloads the parent by the shared key. A parent already marked Deleted in this
				// context is not attached again.
				data_field_definition dfDefEntity = context.data_field_definition.Find(delimitedDataFieldDefEntity.data_field_def_id);
				if ((dfDefEntity != null) && (context.Entry(dfDefEntity).State != EntityState.Deleted))
					delimitedDataFieldDefEntity.data_field_definition = dfDefEntity;
			}

			// Set the states for deleting
			if (delimitedDataFieldDefEntity.data_field_definition != null)
				context.Entry(delimitedDataFieldDefEntity.data_field_definition).State = EntityState.Deleted;
			// The row and every translation snapshotted above are marked Deleted, and so is the
			// parent when one was found, so a single save removes all of them.
			context.Entry(delimitedDataFieldDefEntity).State = EntityState.Deleted;
			transEntities.ForEach(t => context.Entry(t).State = EntityState.Deleted);
		}

		#endregion Add/Edit/Delete Methods

		#region Transfer Data Methods

		/// <summary>
		/// Transfer the data from the configuration model to the database entity object.
		/// </summary>
		/// <param name="item">The configuration model object with data to transfer to the database entity object.</param>
		/// <param name="delimitedDataFieldDefEntity">The database entity object to set the values of.</param>
		/// <param name="context">The database context for the database entity object.</param>
		private void transferDataToEntities(DelimitedDataFieldDefModel item, delimited_data_field_def delimitedDataFieldDefEntity, callarelEntities context)
		{
			// Covers a tracked row whose parent navigation was not loaded, by finding the parent
			// through the shared key.
			if (delimitedDataFieldDefEntity.data_field_definition == null)
				delimitedDataFieldDefEntity.data_field_definition = context.data_field_definition.Find(delimitedDataFieldDefEntity.data_field_def_id);

			transferDataFieldDefModelToDataFieldDefEntity(item, delimitedDataFieldDefEntity.data_field_definition, context);

			// Only the first OwnedBy relationship to a MessageDefinitionModel is used. With none,
			// message_definition_id keeps its current value.
			RelationshipModel msgDefRelationship = item.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel is MessageDefinitionModel);
			if (msgDefRelationship != null)
				delimitedDataFieldDefEntity.data_field_definition.message_definition_id = msgDefRelationship.RelatedConfigModel.ID;

			// Copies the parent's id onto the row so the two stay keyed alike, including when the
			// parent was newly created in Add.
			delimitedDataFieldDefEntity.data_field_def_id = delimitedDataFieldDefEntity.data_field_definition.data_field_def_id;
			delimitedDataFieldDefEntity.data_field_position = item.DataFieldPosition;
			delimitedDataFieldDefEntity.lat_lon_direction_field_position = item.LatLonDirectionFieldPosition;

			// ToDictionary throws on a duplicate CodeTranslationID in either collection. A null
			// model list counts as empty, so every existing translation then lands in toDelete.
			Dictionary<Guid, DelimitedDataFieldCodeTranslationModel> existingTrans = delimitedDataFieldDefEntity.delimited_data_field_code_translation
				.Select(getCodeTransModelFromEntity).ToDictionary(m => m.CodeTranslationID);
			Dictionary<Guid, DelimitedDataFieldCodeTranslationModel> newTrans = (item.DelimitedDataFieldCodeTranslations == null)
				? new Dictionary<Guid, DelimitedDataFieldCodeTranslationModel>()
				: item.DelimitedDataFieldCodeTranslations.ToDictionary(t => t.CodeTranslationID);

			// Example: existing {A, B}, incoming {B with a new Translation, C}. toAdd is C and
			// toDelete is A. toEdit is each incoming entry that is not in toAdd and that
			// CodeTranslationModelEqualityComparer does not judge equal to an existing entry, so B
			// is edited only if the comparer sees its changed Translation.
			List<DelimitedDataFieldCodeTranslationModel> toAdd = newTrans.Values.Where(t => !existingTrans.ContainsKey(t.CodeTranslationID)).ToList();
			List<DelimitedDataFieldCodeTranslationModel> toDelete = existingTrans.Values.Where(t => !newTrans.ContainsKey(t.CodeTranslationID)).ToList();
			List<DelimitedDataFieldCodeTranslationModel> matching = newTrans.Values.Intersect(existingTrans.Values, new CodeTranslationModelEqualityComparer()).ToList();
			List<DelimitedDataFieldCodeTranslationModel> toEdit = newTrans.Values.Except(matching, new CodeTranslationModelEqualityComparer()).Except(toAdd, new CodeTranslationModelEqualityComparer()).ToList();

			foreach (DelimitedDataFieldCodeTranslationModel trans in toAdd)
			{
				delimited_data_field_code_translation codeTransEntity = new delimited_data_field_code_translation
				{
					code_translation_id = trans.CodeTranslationID,
					code_value = trans.CodeValue,
					translation = trans.Translation
				};
				// New translations are attached only through the row's collection. No entry state
				// is set for them here.
				delimitedDataFieldDefEntity.delimited_data_field_code_translation.Add(codeTransEntity);
			}

			foreach (DelimitedDataFieldCodeTranslationModel trans in toDelete)
			{
				// First cannot miss here, because toDelete was built from this same collection.
				delimited_data_field_code_translation codeTransEntity = delimitedDataFieldDefEntity.delimited_data_field_code_translation.First(t => t.code_translation_id == trans.CodeTranslationID);
				context.Entry(codeTransEntity).State = EntityState.Deleted;
			}

			foreach (DelimitedDataFieldCodeTranslationModel trans in toEdit)
			{
				// Each toEdit entry is in newTrans but not in toAdd, so its id exists in
				// existingTrans and therefore in this collection.
				delimited_data_field_code_translation codeTransEntity = delimitedDataFieldDefEntity.delimited_data_field_code_translation.First(t => t.code_translation_id == trans.CodeTranslationID);
				codeTransEntity.code_value = trans.CodeValue;
				codeTransEntity.translation = trans.Translation;
				context.Entry(codeTransEntity).State = EntityState.Modified;
			}
		}

		/// <summary>
		/// Serves both reads and the existingTrans snapshot, so both sides of the reconciliation
		/// compare models built the same way.
		/// </summary>
		private DelimitedDataFieldCodeTranslationModel getCodeTransModelFromEntity(delimited_data_field_code_translation codeTransEntity)
		{
			return new DelimitedDataFieldCodeTranslationModel
			{
				CodeTranslationID = codeTransEntity.code_translation_id,
				CodeValue = codeTransEntity.code_value,
				Translation = codeTransEntity.translation
			};
		}

		#endregion Transfer Data Methods
	}
}
