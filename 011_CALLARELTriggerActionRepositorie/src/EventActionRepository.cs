/*
 * Stores event trigger actions through Entity Framework, with each action kept as an event_action
 * row plus its own trigger_action row. The overloads without a context each open one, delegate to
 * the overload that takes a context, and save once. The context overloads only stage inserts,
 * updates or deletes for the caller to commit. getModelFromEntities turns rows back into models
 * and wraps the stored template in an EventTemplate. SelectAll is limited to the current ship.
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
    public class EventActionRepository : TriggerActionRepository<EventAction, callarelEntities>
    {
        /// <summary>
        /// Passed, with the template file repository, into each EventTemplate built on read;
        /// neither is needed when writing.
        /// </summary>
        private readonly IDeviceConfigurationRepository _deviceConfigRepository;
        private ITemplateFileRepository _templateFileRepository;

        public EventActionRepository(IAppSettingsRepository appSettingsRepository,
            IDeviceConfigurationRepository deviceConfigRepository, ITemplateFileRepository templateFileRepository) : base(appSettingsRepository)
        {
            _deviceConfigRepository = deviceConfigRepository;
            _templateFileRepository = templateFileRepository;
        }

        public override void Add(EventAction item)
        {
            using (var context = new callarelEntities())
            {
                Add(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Stages but does not save both rows; the trigger_action must exist before
        /// transferDataToEntities, which writes the base fields into it.
        /// </summary>
        public override void Add(EventAction item, callarelEntities context)
        {
            _logger.Trace("Adding EventAction with ID {0}.", item.ID);
            var entity = new event_action();
            entity.trigger_action = new trigger_action();
            transferDataToEntities(item, entity);
            context.Set<trigger_action>().Add(entity.trigger_action);
            context.Set<event_action>().Add(entity);
        }

        public override void Delete(EventAction item)
        {
            using (var context = new callarelEntities())
            {
                Delete(item, context);
                context.SaveChanges();
            }
        }

        public override void Delete(EventAction item, callarelEntities context)
        {
            _logger.Trace("Deleting EventAction with ID {0}.", item.ID);
            var eventAction = context.event_action.Find(item.ID);
            // A missing row is ignored: nothing is staged, so the following save changes nothing
            // for this item.
            if (eventAction == null)
                return;
            // Both rows are marked for deletion so the trigger_action does not outlive its
            // event_action.
            context.Entry(eventAction.trigger_action).State = EntityState.Deleted;
            context.Entry(eventAction).State = EntityState.Deleted;
        }

        public override void Edit(EventAction item)
        {
            using (var context = new callarelEntities())
            {
                Edit(item, context);
                context.SaveChanges();
            }
        }

        public override void Edit(EventAction item, callarelEntities context)
        {
            _logger.Trace("Editing EventAction with ID {0}.", item.ID);
            var eventAction = context.event_action.Find(item.ID);
            if (eventAction == null)
            {
                _logger.Trace("EventAction with ID {0} is not in the database.  Adding instead.", item.ID);
                // An unknown ID becomes an insert, so Edit works as an upsert.
                Add(item, context);
            }
            else
            {
                transferDataToEntities(item, eventAction);
                // Modified marks every scalar column of both rows as changed, so all columns are
                // written, including unchanged ones.
                context.Entry(eventAction.trigger_action).State = EntityState.Modified;
                context.Entry(eventAction).State = EntityState.Modified;
            }
        }

        public override IEnumerable<EventAction> SelectAll()
        {
            using (var context = new callarelEntities())
            {
                // Only actions for the current ship are returned; SelectById does not filter by
                // ship.
                var shipID = _appSettings.GetCurrentShipID();
                var entityList = context.event_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID).ToList();
                var modelList = new List<EventAction>();
                // Models are built before the context is disposed because getModelFromEntities
                // reads the template navigation property.
                for (var i = 0; i < entityList.Count(); i++)
                {
                    modelList.Add(getModelFromEntities(entityList[i]));
                }
                return modelList;
            }
        }

        public override EventAction SelectById(object id)
        {
            using (var context = new callarelEntities())
            {
                // id must be a boxed Guid; any other type makes the cast throw
                // InvalidCastException.
                var entity = context.event_action.Find((Guid)id);
                if (entity == null)
                    return null;
                return getModelFromEntities(entity);
            }
        }

        #region DataTransfer Functions

        private void transferDataToEntities(EventAction model, event_action entity)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);
            entity.is_event_start = model.IsEventStart;
            // Only the template's Id is stored, so Event must be non-null or this line throws.
            entity.template_id = model.Event.Id;
            entity.is_join_after_create = model.IsJoinAfterCreate;
        }

        private EventAction getModelFromEntities(event_action entity)
        {
            var model = new EventAction();
            populateBaseModelProperties(model, entity.trigger_action);
            model.IsEventStart = entity.is_event_start;
            // A new EventTemplate is built from the stored template row on each read and receives
            // the reference and both injected repositories.
            model.Event = new EventTemplate(entity.template, _reference, _deviceConfigRepository, _templateFileRepository);
            model.IsJoinAfterCreate = entity.is_join_after_create;
            return model;
        }

        #endregion
    }
}
