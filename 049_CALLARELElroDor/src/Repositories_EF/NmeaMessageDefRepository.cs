/*
 * Maps nmea_message_def rows to and from NmeaMessageDefModel for the current ship. Each row is
 * joined to one message_definition row and owns a set of label_extender rows. Reads use their own
 * short-lived context, while Add, Edit and Delete only stage entity states in the caller's context
 * for that caller's save. The core is transferDataToEntities: it copies the shared
 * message-definition fields, then reconciles the model's label extenders against the stored ones
 * by LabelExtenderID, adding, deleting or updating rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.Linq;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Helpers;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class NmeaMessageDefRepository : ConfigModelRepository<NmeaMessageDefModel, CALLAREL.LORRAZO.DAL.callarelEntities>
    {
        #region Constructor and fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public NmeaMessageDefRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository) { }

        #endregion

        protected override List<NmeaMessageDefModel> GetAggregateCollection()
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();
                // Include loads message_definition in the same query, and the ship filter applies
                // to that joined row.
                List<nmea_message_def> entityCollection = context.nmea_message_def.Include(e => e.message_definition).Where(e => e.message_definition.ship_id == shipID).ToList();

                List<NmeaMessageDefModel> items = new List<NmeaMessageDefModel>();

                foreach (var nmeaMessageDefEntity in entityCollection)
                {
                    items.Add(GetModelFromEntities(nmeaMessageDefEntity));
                }

                return items;
            }
        }

        protected override NmeaMessageDefModel GetModelFromEntities(Guid id)
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                var nmeaMessageDefEntity = context.nmea_message_def.Find(id);

                // An unknown ID yields a null model. Mapping happens inside the using block, so
                // label_extender and message_definition are read while the context is open.
                return nmeaMessageDefEntity == null ? null : GetModelFromEntities(nmeaMessageDefEntity);
            }
        }

        private NmeaMessageDefModel GetModelFromEntities(nmea_message_def nmeaMessageDefEntity)
        {
            var item = new NmeaMessageDefModel();

            populateConfigModelProperties(item, nmeaMessageDefEntity.message_definition);
            populateMessageDefinitionModelProperties(item, nmeaMessageDefEntity.message_definition);

            // SentenceLabel carries both a selected reference label and free text, and both are
            // stored side by side.
            item.SentenceLabel.SelectedRefModel = _reference.SentenceLabels[nmeaMessageDefEntity.sentence_label_id];
            item.SentenceLabel.UserEnteredValue = nmeaMessageDefEntity.other_sentence_label;

            item.IsExtendedLabel = nmeaMessageDefEntity.is_extended_label;

            // ToList forces the extender mapping to run now, while the context is still open,
            // instead of leaving a deferred query on the model.
            IEnumerable<LabelExtenderModel> labelExtenderModels = nmeaMessageDefEntity.label_extender.Select(getLabelExtenderModelFromEntity);
            item.LabelExtenders = labelExtenderModels.ToList();

            return item;
        }

        public override void Add(NmeaMessageDefModel item, callarelEntities context)
        {
            _logger.Trace("Adding NmeaMessageDefModel with ID {0}.", item.ID);

            var entity = new nmea_message_def();
            // The new message_definition is attached first, so transferDataToEntities skips its
            // Find and copies the shared fields straight onto it.
            entity.message_definition = new message_definition();

            transferDataToEntities(item, entity, context);

            context.Set<message_definition>().Add(entity.message_definition);
            context.Set<nmea_message_def>().Add(entity);
        }

        public override void Edit(NmeaMessageDefModel item, callarelEntities context)
        {
            _logger.Trace("Editing NmeaMessageDefModel with ID {0}.", item.ID);

            // An ID that is not found falls through to Add, so Edit also works as an insert.
            var entity = context.nmea_message_def.Find((Guid)item.ID);
            if (entity == null)
            {
                _logger.Trace("NmeaMessageDefModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, entity, context);

            // Both rows are marked Modified, so a save writes all their columns.
            context.Entry(entity.message_definition).State = (EntityState.Modified);
            context.Entry(entity).State = EntityState.Modified;
        }

        public override void Delete(NmeaMessageDefModel item, callarelEntities context)
        {
            _logger.Trace("Deleting NmeaMessageDefModel with ID {0}.", item.ID);

            var nmeaMessageDefEntity = context.nmea_message_def.Find((Guid)item.ID);
            if (nmeaMessageDefEntity == null) return;

            // The extenders are copied into a separate list before any state changes, so marking
            // them Deleted later cannot alter the set being walked.
            var extendersTobeDeleted = nmeaMessageDefEntity.label_extender.ToList();

            if (nmeaMessageDefEntity.message_definition == null) // it is possible but it didn't show up on its own.
            {
                // Falls back to loading message_definition by key, ignoring one already marked
                // Deleted in this context.
                var messageDefinitionEntity = context.message_definition.Find(nmeaMessageDefEntity.message_definition_id);
                if (messageDefinitionEntity != null && context.Entry(messageDefinitionEntity).State != EntityState.Deleted)
                    nmeaMessageDefEntity.message_definition = messageDefinitionEntity;
            }

            // First get rid of the extenders and values associated with this message.
            extendersTobeDeleted.ForEach(t => { context.Entry(t).State = EntityState.Deleted; });

            // Get rid of the available values and default enabled mthod associated with the message definition so those are not deleted
            if (nmeaMessageDefEntity.message_definition != null)
            {
                nmeaMessageDefEntity.message_definition.ascii_character1.Clear();
                context.Entry(nmeaMessageDefEntity.message_definition).State = EntityState.Deleted;
            }

            // The nmea_message_def row is marked last, after its extenders and message_definition.
            // The caller's save removes them all together.
            context.Entry(nmeaMessageDefEntity).State = (EntityState.Deleted);
        }


        //Helper Methods

        private void transferDataToEntities(NmeaMessageDefModel item, nmea_message_def nmeaMessageDefEntity, callarelEntities context)
        {
            // When called from Edit, the navigation may be unloaded, so message_definition is
            // fetched by message_definition_id before the shared fields are copied.
            if (nmeaMessageDefEntity.message_definition == null)
            {
                nmeaMessageDefEntity.message_definition = context.message_definition.Find(nmeaMessageDefEntity.message_definition_id);
            }

            if (item == null || nmeaMessageDefEntity == null)  return;

            transferMessageDefModelToMessageDefEntity(item, nmeaMessageDefEntity.message_definition, context);

            // SentenceLabel.SelectedRefModel must be non-null; only its ID is kept.
            nmeaMessageDefEntity.sentence_label_id = item.SentenceLabel.SelectedRefModel.ID;
            nmeaMessageDefEntity.other_sentence_label = item.SentenceLabel.UserEnteredValue;

            nmeaMessageDefEntity.is_extended_label = item.IsExtendedLabel;

            // transfer message extenders
            var existingExtenders = nmeaMessageDefEntity.label_extender.Select(getLabelExtenderModelFromEntity).ToDictionary(m => m.LabelExtenderID);
            // A null LabelExtenders list counts as empty, which then deletes every stored
            // extender. Both dictionaries are keyed by LabelExtenderID, so duplicate IDs on either
            // side make ToDictionary throw ArgumentException.
            var newExtenders = item.LabelExtenders == null ? new Dictionary<Guid, LabelExtenderModel>() : item.LabelExtenders.ToDictionary(t => t.LabelExtenderID);

            // Example: stored IDs {A, B, C} and model IDs {B, C, D} give D to add and A to delete.
            List<LabelExtenderModel> newExtendersToAdd = newExtenders.Values.Where(t => !existingExtenders.ContainsKey(t.LabelExtenderID)).ToList();
            List<LabelExtenderModel> existingExtendersToDelete = existingExtenders.Values.Where(t => !newExtenders.ContainsKey(t.LabelExtenderID)).ToList();
            // Intersect keeps the model entries that LabelExtenderModelEqualityComparer matches to
            // a stored one, and those get no write below.
            List<LabelExtenderModel> existingExtendersToUpdate = newExtenders.Values.Intersect(existingExtenders.Values, new LabelExtenderModelEqualityComparer()).ToList();
            // What remains of the model after removing the matched and brand-new entries is the
            // set written by the UPDATE loop. Continuing the example, if the comparer matches B
            // but not C, then C is the only extender updated.
            List<LabelExtenderModel> existingExtendersToStatusQuo = newExtenders.Values.Except(existingExtendersToUpdate, new LabelExtenderModelEqualityComparer()).Except(newExtendersToAdd, new LabelExtenderModelEqualityComparer()).ToList();

            // ADD
            foreach (var extender in newExtendersToAdd)
            {
                // The new row keeps the model's LabelExtenderID as its key, so the model and the
                // entity share the same ID after save.
                var labelExtenderEntity = new label_extender
                {
                    label_extender_id = extender.LabelExtenderID,
                    field_position = extender.FieldPosition,
                    expected_value = extender.ExpectedValue
                };

                // Adding through the parent's collection links the row to this nmea_message_def
                // without setting its foreign key by hand.
                nmeaMessageDefEntity.label_extender.Add(labelExtenderEntity);
            }

            // Note: Deletes undisplayed but previously saved extenders
            // DELETE
            foreach (var extender in existingExtendersToDelete)
            {
                // The ID came from this same collection, so First finds a match.
                var labelExtenderEntity = nmeaMessageDefEntity.label_extender.First(x => x.label_extender_id == extender.LabelExtenderID);
                context.Entry(labelExtenderEntity).State = EntityState.Deleted;
            }

            // UPDATE
            foreach (var extender in existingExtendersToStatusQuo)
            {
                // First throws if a model ID in this set has no stored extender with the same ID.
                var labelExtenderEntity = nmeaMessageDefEntity.label_extender.First(x => x.label_extender_id == extender.LabelExtenderID);
                labelExtenderEntity.field_position = extender.FieldPosition;
                labelExtenderEntity.expected_value = extender.ExpectedValue;
                // Marking the extender Modified makes the save write both copied columns.
                context.Entry(labelExtenderEntity).State = EntityState.Modified;
            }
        }

        /// <summary>
        /// Copies only the ID, field position and expected value. It is used both to build read
        /// models and to snapshot the stored extenders for the reconciliation.
        /// </summary>
        private LabelExtenderModel getLabelExtenderModelFromEntity(label_extender LabelExtEntity)
        {
            return new LabelExtenderModel
            {
                LabelExtenderID = LabelExtEntity.label_extender_id,
                FieldPosition = LabelExtEntity.field_position,
                ExpectedValue = LabelExtEntity.expected_value
            };
        }
    }
}
