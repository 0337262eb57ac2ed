/*
 * Read-only repository over logging control actions: every Add, Edit and Delete overload throws
 * NotSupportedException, including those that take a caller's context. Reads open their own
 * context. SelectAll filters by the current ship ID from app settings. Both read paths map each
 * entity through getModelFromEntities, which copies the shared trigger-action fields through the
 * base class and then the start flag.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Parsing.Observations;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Entities = CALLAREL.LORRAZO.DAL;

namespace CALLAREL.TriggerActionRepositories
{
    public class LoggingControlActionRepository : TriggerActionRepository<LoggingControlAction, Entities.callarelEntities>
    {
        public LoggingControlActionRepository(IAppSettingsRepository appSettingsRepository, ElroDor.Interfaces.IDeviceConfigurationRepository deviceConfigRepository, ElroDor.Interfaces.ITemplateFileRepository templateFileRepository) : base(appSettingsRepository)
        {
        }

        /// <summary>
        /// A caller that batches several repositories in one shared context also fails here,
        /// because the context overloads throw as well.
        /// </summary>
        public override void Add(LoggingControlAction item)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override void Add(LoggingControlAction item, Entities.callarelEntities context)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override void Delete(LoggingControlAction item)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override void Delete(LoggingControlAction item, Entities.callarelEntities context)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override void Edit(LoggingControlAction item)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override void Edit(LoggingControlAction item, Entities.callarelEntities context)
        {
            throw new NotSupportedException("Logging Control Actions are considered reference data!");
        }

        public override IEnumerable<LoggingControlAction> SelectAll()
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                // The ship ID is read for each call, so only actions whose trigger_action belongs
                // to the current ship are returned, and another ship's rows never appear.
                int shipID = this._appSettings.GetCurrentShipID();
                // trigger_action is eagerly loaded so that getModelFromEntities can read it after
                // ToList while the context is still open.
                var entities = context
                    .logging_control_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID)
                    .ToList();
                List<LoggingControlAction> models = new List<LoggingControlAction>();
                // Models are produced one per entity in query order; no match gives an empty list,
                // not null.
                for (int i = 0; i < entities.Count(); i++)
                {
                    models.Add(getModelFromEntities(entities[i]));
                }
                return models;
            }
        }

        /// <summary>
        /// The id must be a boxed Guid, because any other type throws InvalidCastException at the
        /// cast. Unlike SelectAll, this lookup is not filtered by ship.
        /// </summary>
        public override LoggingControlAction SelectById(object id)
        {
            using (Entities.callarelEntities context = new Entities.callarelEntities())
            {
                var entity = context.logging_control_action.Find((Guid)id);
                // An unknown key gives null.
                if (entity == null) return null;
                return getModelFromEntities(entity);
            }
        }

        #region private methods

        #region transfer methods
        private void transferDataToEntities(LoggingControlAction model, Entities.logging_control_action entity)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);
            entity.is_start = model.IsStart;
        }

        #endregion
        #region get model methods

        /// <summary>
        /// The base properties are filled first from trigger_action, then the one field specific to
        /// this action type.
        /// </summary>
        private LoggingControlAction getModelFromEntities(Entities.logging_control_action entity)
        {
            LoggingControlAction actionModel = new LoggingControlAction();
            populateBaseModelProperties(actionModel, entity.trigger_action);
            actionModel.IsStart = entity.is_start;
            return actionModel;
        }
        #endregion

        #endregion
    }
}
