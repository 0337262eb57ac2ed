/*
 * Maps COM-type sensor interfaces between the com_interface and sensor_interface tables and
 * ComInterfaceModel objects, limited to the current ship. Reads open their own short-lived
 * context. Add, Edit and Delete only stage changes on a context the caller passes in, so the
 * caller must save that context. Each com_interface row hangs off one parent sensor_interface row,
 * and Add and Edit stage both rows together.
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
    internal sealed class ComInterfaceRepository : ConfigModelRepository<ComInterfaceModel, callarelEntities>
    {
        public ComInterfaceRepository(IAppSettingsRepository appSettingsRepository)
            : base(appSettingsRepository)
        { }
        
        protected override List<ComInterfaceModel> GetAggregateCollection()
        {
            using (callarelEntities callarelEntities = new callarelEntities())
            {
                Int32 shipID = _appSettings.GetCurrentShipID();
                // Include loads each parent row with its child. Only rows for the current ship
                // whose interface type is named "COM" are kept.
                List<com_interface> items = callarelEntities.com_interface.Include(e => e.sensor_interface).Where(e => e.sensor_interface.ship_id == shipID && e.sensor_interface.sensor_interface_type.sensor_interface_type_name == "COM").ToList();
                List<ComInterfaceModel> collection = new List<ComInterfaceModel>();

                foreach (var item in items)
                {
                    collection.Add(GetModelFromEntities(item));
                }

                return collection;
            }
        }

        protected override ComInterfaceModel GetModelFromEntities(Guid id)
        {
            using (callarelEntities context = new callarelEntities())
            {
                com_interface comInterfaceEntity = context.com_interface.Find(id);

                // Yields null when no row has this key instead of throwing.
                return null == comInterfaceEntity ? null : GetModelFromEntities(comInterfaceEntity);
            }
        }

        private ComInterfaceModel GetModelFromEntities(com_interface comInterfaceEntity)
        {
            ComInterfaceModel comInterfaceModel = new ComInterfaceModel();

            // The shared config and sensor-interface fields are filled from the parent row first,
            // then the COM-specific fields from the child row.
            populateConfigModelProperties(comInterfaceModel, comInterfaceEntity.sensor_interface);
            populateSensorInterfaceModelProperties(comInterfaceModel, comInterfaceEntity.sensor_interface);
            populateComInterfaceModelProperties(comInterfaceModel, comInterfaceEntity);

            return comInterfaceModel;
        }

        public override void Add(ComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Adding ComInterfaceModel with ID {0}.", item.ID);
            
            com_interface comInterfaceEntity = new com_interface
            {
                sensor_interface = new sensor_interface()
            };

            // The new parent is already set, so transferDataToEntities skips its foreign-key
            // lookup here.
            transferDataToEntities(item, comInterfaceEntity, context);

            // Both the parent and the child are staged as inserts, so one save writes the pair.
            context.Set<sensor_interface>().Add(comInterfaceEntity.sensor_interface);
            context.Set<com_interface>().Add(comInterfaceEntity);
        }

        public override void Edit(ComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Editing ComInterfaceModel with ID {0}.", item.ID);
            
            com_interface comInterfaceEntity = context.com_interface.Find(item.ID);

            // An unknown ID is inserted rather than rejected, so Edit behaves as an upsert.
            if (null == comInterfaceEntity)
            {
                _logger.Trace("ComInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID);

                Add(item, context);

                return;
            }

            transferDataToEntities(item, comInterfaceEntity, context);

            // Marking both rows Modified makes the next save update the whole of each row, not
            // only the changed columns.
            context.Entry(comInterfaceEntity.sensor_interface).State = EntityState.Modified;
            context.Entry(comInterfaceEntity).State = EntityState.Modified;
        }

        public override void Delete(ComInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Deleting ComInterfaceModel with ID {0}.", item.ID);
            
            com_interface comInterfaceEntity = context.com_interface.Find(item.ID);

            if (null == comInterfaceEntity)
                return;
            // When the navigation is empty, the parent is looked up by its foreign key. If that
            // parent is already staged for deletion in this context, it is left alone and only the
            // COM row is marked below.
            if (null == comInterfaceEntity.sensor_interface)
            {
                sensor_interface sensorInterface = context.sensor_interface.Find(comInterfaceEntity.sensor_interface_id);

                if (null != sensorInterface && EntityState.Deleted != context.Entry(sensorInterface).State)
                    comInterfaceEntity.sensor_interface = sensorInterface;
            }
            if (null != comInterfaceEntity.sensor_interface)
                context.Entry(comInterfaceEntity.sensor_interface).State = EntityState.Deleted;

            context.Entry(comInterfaceEntity).State = EntityState.Deleted;
        }

        private void transferDataToEntities(ComInterfaceModel item, com_interface comInterfaceEntity, callarelEntities context)
        {
            // A found child may lack its parent navigation, so the parent is fetched by key before
            // values are copied onto it.
            if (null == comInterfaceEntity.sensor_interface)
                comInterfaceEntity.sensor_interface = context.sensor_interface.Find(comInterfaceEntity.sensor_interface_id);

            transferComIntModelToComIntEntity(item, comInterfaceEntity, context);
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
