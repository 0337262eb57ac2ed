/*
 * Full create, read, update and delete repository for REST API actions, each stored as a
 * rest_api_action row plus its trigger_action row. Each single-argument write overload opens its
 * own context, delegates to the overload that takes a context, and saves, so callers can pass one
 * shared context and commit several changes together. Edit falls back to Add when the ID is not
 * found, and SelectAll filters by the current ship. transferDataToEntities and
 * getModelFromEntities copy the same seven REST fields in opposite directions, after the base
 * class handles the shared trigger-action fields.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Entities = CALLAREL.LORRAZO.DAL;

namespace CALLAREL.TriggerActionRepositories
{
    public class RestApiActionRepository : TriggerActionRepository<RestApiAction, Entities.callarelEntities>
    {
        private readonly IDeviceConfigurationRepository _deviceConfigRepository;
        private ITemplateFileRepository _templateFileRepository;

        public RestApiActionRepository(IAppSettingsRepository appSettingsRepository,
            IDeviceConfigurationRepository deviceConfigRepository, ITemplateFileRepository templateFileRepository) : base(appSettingsRepository)
        {
            this._deviceConfigRepository = deviceConfigRepository;
            this._templateFileRepository = templateFileRepository;
        }

        public override void Add(RestApiAction item)
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                this.Add(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// A new trigger_action is created for each added action, and both entities are added
        /// explicitly. Nothing is written until the caller's SaveChanges, so the context passed in
        /// must be saved by its owner.
        /// </summary>
        public override void Add(RestApiAction item, Entities.callarelEntities context)
        {
            _logger.Trace("Adding RestApiAction with ID {0}.", item.ID);
            Entities.rest_api_action restAction = new Entities.rest_api_action();
            restAction.trigger_action = new Entities.trigger_action();
            transferDataToEntities(item, restAction);
            context.Set<Entities.trigger_action>().Add(restAction.trigger_action);
            context.Set<Entities.rest_api_action>().Add(restAction);
        }

        public override void Delete(RestApiAction item)
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                this.Delete(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// The lookup is by item.ID. A missing row makes this a silent no-op, and otherwise both
        /// the action row and its trigger_action row are marked for deletion at the next
        /// SaveChanges.
        /// </summary>
        public override void Delete(RestApiAction item, Entities.callarelEntities context)
        {
            _logger.Trace("Deleting RestApiAction with ID {0}.", item.ID);
            Entities.rest_api_action restAction = context.rest_api_action.Find(item.ID);
            if (restAction == null) return;
            context.Entry(restAction.trigger_action).State = EntityState.Deleted;
            context.Entry(restAction).State = EntityState.Deleted;
        }

        public override void Edit(RestApiAction item)
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                this.Edit(item, context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Works as an upsert, so editing an action that does not exist inserts it instead of
        /// failing.
        /// </summary>
        public override void Edit(RestApiAction item, Entities.callarelEntities context)
        {
            _logger.Trace("Editing RestApiAction with ID {0}.", item.ID);
            Entities.rest_api_action restAction = context.rest_api_action.Find(item.ID);
            if (restAction == null)
            {
                _logger.Trace("RestApiAction with ID {0} is not in the database.  Adding instead.", item.ID);
                this.Add(item, context);
            }
            else
            {
                transferDataToEntities(item, restAction);
                // Setting the state to Modified marks every column of both rows for update, so all
                // mapped fields are written on SaveChanges, not just the ones that changed.
                context.Entry(restAction.trigger_action).State = EntityState.Modified;
                context.Entry(restAction).State = EntityState.Modified;
            }
        }

        public override IEnumerable<RestApiAction> SelectAll()
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                // Only actions whose trigger_action belongs to the current ship are returned; no
                // match gives an empty list.
                int shipID = this._appSettings.GetCurrentShipID();
                var entities = context
                    .rest_api_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID)
                    .ToList();
                List<RestApiAction> models = new List<RestApiAction>();
                for (int i = 0; i < entities.Count(); i++)
                {
                    models.Add(getModelFromEntities(entities[i]));
                }
                return models;
            }
        }

        /// <summary>
        /// The id must be a boxed Guid, because other types throw at the cast. An unknown key gives
        /// null, and no ship filter is applied.
        /// </summary>
        public override RestApiAction SelectById(object id)
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                var entity = context.rest_api_action.Find((Guid) id);
                if (entity == null) return null;
                return getModelFromEntities(entity);
            }
        }

        #region private methods

        #region transfer methods

        /// <summary>
        /// Must stay in step with getModelFromEntities, so that saving a model and reading it back
        /// returns the same REST settings, including all four retry fields.
        /// </summary>
        private void transferDataToEntities(RestApiAction model, Entities.rest_api_action entity)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);
            entity.is_post = model.IsPOST;
            entity.url = model.URL;
            entity.data_to_post = model.DataToPost;
            entity.is_retry_implemented = model.ImplementRetries;
            entity.retries = model.Retries;
            entity.retry_pause = model.RetryPause;
            entity.is_retry_pause_increased = model.IncreaseRetryPause;
        }

        #endregion

        #region get model methods

        private RestApiAction getModelFromEntities(Entities.rest_api_action entity)
        {
            RestApiAction actionModel = new RestApiAction();
            populateBaseModelProperties(actionModel, entity.trigger_action);
            actionModel.IsPOST = entity.is_post;
            actionModel.URL = entity.url;
            actionModel.DataToPost = entity.data_to_post;
            actionModel.ImplementRetries = entity.is_retry_implemented;
            actionModel.Retries = entity.retries;
            actionModel.RetryPause = entity.retry_pause;
            actionModel.IncreaseRetryPause = entity.is_retry_pause_increased;
            return actionModel;
        }

        #endregion

        #endregion
    }
}
