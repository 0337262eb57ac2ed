/*
 * Stores custom-message trigger actions through Entity Framework, with each action kept as a
 * custom_message_action row plus its own trigger_action row. The overloads without a context each
 * open one, call the overload that takes a context, and then save once. The overloads that take a
 * context only stage changes, so a caller can combine several of them under one SaveChanges. Reads
 * pass each row through getModelFromEntities, which rebuilds the base fields and wraps the stored
 * template in a CustomMessageTemplate. SelectAll is limited to the current ship ID from app
 * settings.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace CALLAREL.TriggerActionRepositories
{
    public class CustomMessageActionRepository : TriggerActionRepository<CustomMessageAction, callarelEntities>
    {
        /// <summary>
        /// Handed, with the template file repository, to every CustomMessageTemplate built on read;
        /// neither is used when writing.
        /// </summary>
        private readonly IDeviceConfigurationRepository _deviceConfigRepository;
        private ITemplateFileRepository _templateFileRepository;

        public CustomMessageActionRepository(IAppSettingsRepository appSettingsRepository,
            IDeviceConfigurationRepository deviceConfigRepository, ITemplateFileRepository templateFileRepository) : base(appSettingsRepository)
        {
            _deviceConfigRepository = deviceConfigRepository;
            _templateFileRepository = templateFileRepository;
        }

        /// <summary>
        /// Opens a context, stages the insert through the context overload and commits it, so both
        /// rows are saved by one SaveChanges call.
        /// </summary>
        public override void Add(CustomMessageAction item)
        {
            using (var context = new callarelEntities())
            {
                Add(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Stages but does not save the new rows; the caller owns the context and must call
        /// SaveChanges. The trigger_action is created before transferDataToEntities because the
        /// base fields are written into it.
        /// </summary>
        public override void Add(CustomMessageAction item, callarelEntities context)
        {
            _logger.Trace("Adding CustomMessageAction with ID {0}.", item.ID);
            var entity = new custom_message_action();
            entity.trigger_action = new trigger_action();
            transferDataToEntities(item, entity);
            context.Set<trigger_action>().Add(entity.trigger_action);
            context.Set<custom_message_action>().Add(entity);
        }

        public override void Delete(CustomMessageAction item)
        {
            using (var context = new callarelEntities())
            {
                Delete(item, context);
                context.SaveChanges();
            }
        }

        public override void Delete(CustomMessageAction item, callarelEntities context)
        {
            _logger.Trace("Deleting CustomMessageAction with ID {0}.", item.ID);
            // Find looks up by primary key, so only item.ID of the passed model is used here.
            var customMessageAction = context.custom_message_action.Find(item.ID);
            // A missing row is not an error: nothing is staged and the later save does nothing for
            // this item.
            if (customMessageAction == null)
                return;
            // The trigger_action row is marked for deletion too, so no base row is left behind
            // without its custom_message_action.
            context.Entry(customMessageAction.trigger_action).State = EntityState.Deleted;
            context.Entry(customMessageAction).State = EntityState.Deleted;
        }

        public override void Edit(CustomMessageAction item)
        {
            using (var context = new callarelEntities())
            {
                Edit(item, context);
                context.SaveChanges();
            }
        }

        public override void Edit(CustomMessageAction item, callarelEntities context)
        {
            _logger.Trace("Editing CustomMessageAction with ID {0}.", item.ID);
            var customMessageAction = context.custom_message_action.Find(item.ID);
            // An unknown ID turns the edit into an insert, so Edit works as an upsert.
            if (customMessageAction == null)
            {
                _logger.Trace("CustomMessageAction with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
            }
            else
            {
                transferDataToEntities(item, customMessageAction);
                // Setting Modified marks every scalar column of both rows as changed, so the
                // update writes all of them, not only those that differ.
                context.Entry(customMessageAction.trigger_action).State = EntityState.Modified;
                context.Entry(customMessageAction).State = EntityState.Modified;
            }
        }

        public override IEnumerable<CustomMessageAction> SelectAll()
        {
            using (var context = new callarelEntities())
            {
                // Only actions whose trigger_action belongs to the current ship are returned;
                // SelectById applies no such filter.
                var shipID = _appSettings.GetCurrentShipID();
                var entityList = context.custom_message_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID).ToList();
                var modelList = new List<CustomMessageAction>();
                // Models are built inside the using block because getModelFromEntities reads the
                // template navigation property from the tracked entities.
                for (var i = 0; i < entityList.Count(); i++)
                {
                    modelList.Add(getModelFromEntities(entityList[i]));
                }
                return modelList;
            }
        }

        public override CustomMessageAction SelectById(object id)
        {
            using (var context = new callarelEntities())
            {
                // id must be a boxed Guid; any other type makes this cast throw
                // InvalidCastException.
                var entity = context.custom_message_action.Find((Guid)id);
                if (entity == null)
                    return null;
                return getModelFromEntities(entity);
            }
        }

        #region DataTransfer Functions

        private void transferDataToEntities(CustomMessageAction model, custom_message_action entity)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);
            entity.is_custom_message_start = model.IsCustomMessageStart;
            // Only the template's Id is stored, so CustomMessage must be non-null or this line
            // throws.
            entity.template_id = model.CustomMessage.Id;
        }

        private CustomMessageAction getModelFromEntities(custom_message_action entity)
        {
            var model = new CustomMessageAction();
            populateBaseModelProperties(model, entity.trigger_action);
            model.IsCustomMessageStart = entity.is_custom_message_start;
            // A new CustomMessageTemplate is built from the stored template row on each read and
            // receives the reference and both injected repositories.
            model.CustomMessage = new CustomMessageTemplate(entity.template, _reference, _deviceConfigRepository, _templateFileRepository);
            return model;
        }

        #endregion
    }
}
