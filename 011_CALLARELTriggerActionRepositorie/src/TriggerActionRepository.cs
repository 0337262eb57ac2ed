/*
 * Abstract base for trigger-action repositories, generic over the model type and the Entity
 * Framework context. Subclasses implement each write operation twice, once managing their own
 * context and once staging changes into a context the caller supplies. The two helpers copy the
 * shared trigger_action columns to and from BaseTriggerActionModel, and subclasses call them from
 * their own row mapping. Trigger action types are resolved through the shared ReferenceModel
 * instance.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Data;
using System.Data.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.TriggerActionModel;

namespace CALLAREL.TriggerActionRepositories
{
    public abstract class TriggerActionRepository<T, TContext> : IRepository<T, TContext>, IDisposable
        where T : BaseTriggerActionModel
        where TContext : DbContext
    {
        protected readonly ReferenceModel _reference = ReferenceModel.Instance;
        /// <summary>
        /// Held for subclasses, which read values such as the current ship ID from it.
        /// </summary>
        protected readonly IAppSettingsRepository _appSettings;

        protected bool _disposed = false;

        protected TriggerActionRepository(IAppSettingsRepository appSettingsRepository)
        {
            _appSettings = appSettingsRepository;
        }

        public abstract void Add(T item);
        public abstract void Add(T item, TContext context);

        public abstract void Delete(T item);
        public abstract void Delete(T item, TContext context);

        public abstract void Edit(T item);
        public abstract void Edit(T item, TContext context);

        public abstract IEnumerable<T> SelectAll();

        public abstract T SelectById(object id);

        public IQueryable<T> FindBy(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            throw new NotImplementedException();
        }

        #region Helper Methods

        protected void populateBaseModelProperties(BaseTriggerActionModel m, trigger_action e)
        {
            m.ID = e.trigger_action_id;
            m.ShipID = e.ship_id;
            // The stored type ID is used as the key into the reference type lookup;
            // transferBaseModelDataToEntity writes TriggerActionType.ID back, so the two helpers
            // round-trip the same value.
            m.TriggerActionType = _reference.TriggerActionTypes[e.trigger_action_type_id];
            m.ActionName = e.action_name;
            m.ActionDescription = e.action_desc;
        }

        protected void transferBaseModelDataToEntity(BaseTriggerActionModel m, trigger_action e)
        {
            e.trigger_action_id = m.ID;
            e.ship_id = m.ShipID;
            // A model with a null TriggerActionType throws NullReferenceException here.
            e.trigger_action_type_id = m.TriggerActionType.ID;
            e.action_name = m.ActionName;
            e.action_desc = m.ActionDescription;
        }

        #endregion

        #region IDispose Implementation

        /// <summary>
        /// Static, so one logger is shared by every repository instance.
        /// </summary>
        protected static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        protected virtual void Dispose(bool disposing)
        {
            // _disposed is set even when the method is called again after disposal.
            if (!_disposed)
            {
                if (disposing)
                { }
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
