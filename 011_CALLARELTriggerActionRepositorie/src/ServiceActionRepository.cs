/*
 * Stores ServiceAction models as two linked Entity Framework rows, a shared trigger_action row
 * holding the base fields and a service_action row holding the service name, start flag and
 * timeout, and rebuilds models from those row pairs. Each one-argument Add, Delete or Edit opens
 * its own callarelEntities, calls the overload that takes a context, then saves. The overloads
 * that take a context only stage changes, so a caller can run several operations on one context
 * and save them together. Reads map rows back to models inside the context's lifetime.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using CALLAREL.TriggerActionModel;

namespace CALLAREL.TriggerActionRepositories
{
    public class ServiceActionRepository : TriggerActionRepository<ServiceAction, callarelEntities>
    {
        public ServiceActionRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository) { }

        public override void Add(ServiceAction item)
        {
            using (callarelEntities context = new callarelEntities())
            {
                Add(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// The new service_action gets a fresh trigger_action before mapping because
        /// transferDataToEntities writes the base fields into entity.trigger_action and would throw
        /// on null.
        /// </summary>
        public override void Add(ServiceAction item, callarelEntities context)
        {
            _logger.Trace("Adding ServiceAction with ID {0}.", item.ID);
            service_action entityObj = new service_action();
            entityObj.trigger_action = new trigger_action();
            transferDataToEntities(item, entityObj);

            // Both rows are only added to the context here; nothing reaches the database until the
            // caller calls SaveChanges.
            context.Set<trigger_action>().Add(entityObj.trigger_action);
            context.Set<service_action>().Add(entityObj);
        }

        public override void Delete(ServiceAction item)
        {
            using (callarelEntities context = new callarelEntities())
            {
                Delete(item, context);
                context.SaveChanges();
            }
        }

        public override void Delete(ServiceAction item, callarelEntities context)
        {
            _logger.Trace("Deleting ServiceAction with ID {0}.", item.ID);
            // Find first checks entities already tracked by this context, then queries by key.
            var entityObj = context.service_action.Find(item.ID);
            // An unknown ID is a silent no-op rather than an error.
            if (entityObj == null) return;
            // The parent trigger_action row is marked deleted along with the service_action row so
            // the base row is not left behind; the delete order is decided by Entity Framework at
            // save time.
            context.Entry(entityObj.trigger_action).State = EntityState.Deleted;
            context.Entry(entityObj).State = EntityState.Deleted;
        }

        public override void Edit(ServiceAction item)
        {
            using (callarelEntities context = new callarelEntities())
            {
                Edit(item, context);
                context.SaveChanges();
            }
        }

        public override void Edit(ServiceAction item, callarelEntities context)
        {
            _logger.Trace("Editing ServiceAction with ID {0}.", item.ID);
            var entityObj = context.service_action.Find(item.ID);

            // Edit acts as an upsert: a model whose ID is not stored is added instead.
            if(entityObj == null)
            {
                _logger.Trace("ServiceAction with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
            }
            else
            {
                // All fields, including the ID, are copied onto the tracked rows, and both are
                // then marked Modified so every column of each row is written on save.
                transferDataToEntities(item, entityObj);
                context.Entry(entityObj.trigger_action).State = EntityState.Modified;
                context.Entry(entityObj).State = EntityState.Modified;
            }
        }

        public override IEnumerable<ServiceAction> SelectAll()
        {
            using (callarelEntities context = new callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();
                // Include loads each trigger_action in the same query, and only rows whose ship_id
                // matches the current ship from app settings are returned.
                var entities = context.service_action.Include(e => e.trigger_action).Where(e => e.trigger_action.ship_id == shipID).ToList();
                var models = new List<ServiceAction>();
                for (int i = 0; i < entities.Count; i++)
                {
                    models.Add(getModelFromEntities(entities[i]));
                }
                return models;
            }
        }

        public override ServiceAction SelectById(object id)
        {
            using (callarelEntities context = new callarelEntities())
            {
                // The id must be a boxed Guid or the cast throws; unlike SelectAll, no ship filter
                // applies here.
                var entityObj = context.service_action.Find((Guid)id);
                if (entityObj == null) return null;
                return getModelFromEntities(entityObj);
            }
        }

        private void transferDataToEntities(ServiceAction model, service_action entity)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);

            entity.is_service_start = model.IsServiceStart;
            entity.service_name = model.ServiceName;
            entity.timeout_ms = model.Timeout;
        }

        private ServiceAction getModelFromEntities(service_action entity)
        {
            ServiceAction m = new ServiceAction();
            populateBaseModelProperties(m, entity.trigger_action);

            m.IsServiceStart = entity.is_service_start;
            m.ServiceName = entity.service_name;
            m.Timeout = entity.timeout_ms;

            return m;
        }
    }
}
