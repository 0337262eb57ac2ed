/*
 * Maps polled COM interfaces between PolledComInterfaceModel and a pair of Entity Framework rows:
 * a com_interface row and its parent sensor_interface row. The read methods open their own
 * short-lived context and return detached models for the current ship. Add, Edit and Delete only
 * stage changes in a context the caller passes in, so nothing reaches the database until the
 * caller saves that context. Copying of shared properties in both directions is done by helpers
 * inherited from ConfigModelRepository; this class adds the parent/child wiring and the polling
 * rate.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class PolledComInterfaceRepository : ConfigModelRepository<PolledComInterfaceModel, callarelEntities>
    {
        #region Private Static Variables
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Private Static Variables

        #region Constructor
        public PolledComInterfaceRepository(IAppSettingsRepository appSettingsRepository)
            : base(appSettingsRepository)
        {
        }
        #endregion Constructor

        #region ConfigModelRepository<PolledComInterfaceModel, callarelEntities> Implementation

        /// <summary>
        /// Only COM interfaces whose sensor interface belongs to the current ship and whose
        /// interface type name is exactly "Polled COM" are returned. Include eager-loads
        /// sensor_interface so the mapping can still read the parent after the context is disposed.
        /// </summary>
        protected override List<PolledComInterfaceModel> GetAggregateCollection()
        {
            using (var context = new callarelEntities())
            {
                // The ship ID is read from app settings on every load, so a change of ship takes
                // effect on the next call.
                int shipID = _appSettings.GetCurrentShipID();

                List<com_interface> comIntEntities = context.com_interface
                                                            .Include(e => e.sensor_interface)
                                                            .Where(e => e.sensor_interface.ship_id == shipID &&
                                                                        e.sensor_interface.sensor_interface_type.sensor_interface_type_name == "Polled COM").ToList();

                var models = new List<PolledComInterfaceModel>();
                foreach (com_interface comIntEntity in comIntEntities)
                {
                    models.Add(GetModelFromEntities(comIntEntity));
                }
                return models;
            }
        }

        protected override PolledComInterfaceModel GetModelFromEntities(Guid id)
        {
            using (var context = new callarelEntities())
            {
                com_interface comIntEntity = context.com_interface.Find(id);
                // An unknown ID yields null rather than an exception.
                return comIntEntity == null ? null : GetModelFromEntities(comIntEntity);
            }
        }

        /// <summary>
        /// The config and sensor-interface properties come from the parent row, and the COM
        /// properties come from the child row. When polling_rate is null, PollingRate keeps the
        /// default of a new model.
        /// </summary>
        private PolledComInterfaceModel GetModelFromEntities(com_interface comInterfaceEntity)
        {
            PolledComInterfaceModel model = new PolledComInterfaceModel();
            populateConfigModelProperties(model, comInterfaceEntity.sensor_interface);
            populateSensorInterfaceModelProperties(model, comInterfaceEntity.sensor_interface);
            populateComInterfaceModelProperties(model, comInterfaceEntity);
            if (comInterfaceEntity.polling_rate != null)
            {
                model.PollingRate = comInterfaceEntity.polling_rate.Value;
            }
            return model;
        }

        /// <summary>
        /// Both rows are new and both are attached as Added, so the pair is inserted together when
        /// the caller saves the context.
        /// </summary>
        public override void Add(PolledComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Adding PolledComInterfaceModel with ID {0}.", item.ID);
            com_interface comIntEntity = new com_interface();
            comIntEntity.sensor_interface = new sensor_interface();
            transferDataToEntities(item, comIntEntity, context);
            context.Set<sensor_interface>().Add(comIntEntity.sensor_interface);
            context.Set<com_interface>().Add(comIntEntity);
        }

        public override void Edit(PolledComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Editing PolledComInterfaceModel with ID {0}.", item.ID);
            // An ID that is not found makes Edit behave as an insert, so callers can use it as an
            // upsert.
            com_interface comIntEntity = context.com_interface.Find(item.ID);
            if (comIntEntity == null)
            {
                _logger.Trace("PolledComInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, comIntEntity, context);
            // Both rows are marked Modified so that every column is written, not only the values
            // EF detected as changed.
            context.Entry(comIntEntity.sensor_interface).State = System.Data.Entity.EntityState.Modified;
            context.Entry(comIntEntity).State = System.Data.Entity.EntityState.Modified;
        }

        public override void Delete(PolledComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Deleting PolledComInterfaceModel with ID {0}.", item.ID);
            com_interface comIntEntity = context.com_interface.Find(item.ID);

            // Deleting an ID that is not in the database is a no-op.
            if (comIntEntity == null)
            {
                return;
            }

            // When the navigation property is not loaded, the parent is found by its foreign key.
            // A parent already marked Deleted in this context is not attached again, and only the
            // child is marked.
            if (comIntEntity.sensor_interface == null)
            {
                sensor_interface sensorIntEntity = context.sensor_interface.Find(comIntEntity.sensor_interface_id);
                if (sensorIntEntity != null && context.Entry(sensorIntEntity).State != EntityState.Deleted)
                {
                    comIntEntity.sensor_interface = sensorIntEntity;
                }
            }

            if (comIntEntity.sensor_interface != null)
            {
                context.Entry(comIntEntity.sensor_interface).State = System.Data.Entity.EntityState.Deleted;
            }

            context.Entry(comIntEntity).State = System.Data.Entity.EntityState.Deleted;
        }
        #endregion ConfigModelRepository<PolledComInterfaceModel, callarelEntities> Implementation

        #region Private Methods
        /// <summary>
        /// This loads the parent row before the shared helper writes into it. On Add the parent is
        /// already a new object, so the lookup is skipped.
        /// </summary>
        private void transferDataToEntities(PolledComInterfaceModel item, com_interface comInterfaceEntity, callarelEntities context)
        {
            if (comInterfaceEntity.sensor_interface == null)
            {
                comInterfaceEntity.sensor_interface = context.sensor_interface.Find(comInterfaceEntity.sensor_interface_id);
            }
            transferComIntModelToComIntEntity(item, comInterfaceEntity, context);
            // The model value always overwrites the nullable column.
            comInterfaceEntity.polling_rate = item.PollingRate;
        }
        #endregion Private Methods

    }
}
