/*
 * Maps network_interface rows, each paired with its sensor_interface row, to and from
 * NetworkInterfaceModel objects for the ship id given by the app settings. Reads open their own
 * short-lived context and return models built inside it. Add, Edit and Delete instead take the
 * caller's context and only set entity states there, so nothing reaches the database until that
 * caller saves. Every write touches both rows, because the model's fields are split across
 * sensor_interface and network_interface.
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

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class NetworkInterfaceRepository : ConfigModelRepository<NetworkInterfaceModel, CALLAREL.LORRAZO.DAL.callarelEntities>
    {
        #region Constructor and fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public NetworkInterfaceRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository) { }

        #endregion

        protected override List<NetworkInterfaceModel> GetAggregateCollection()
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();
                // Include loads each row's sensor_interface in the same query. The ship filter
                // runs on that joined row, so a network_interface whose sensor_interface belongs
                // to another ship is left out.
                List<network_interface> entityCollection = context.network_interface.Include(e => e.sensor_interface).Where(e => e.sensor_interface.ship_id == shipID).ToList();
                
                List<NetworkInterfaceModel> items = new List<NetworkInterfaceModel>();

                foreach (var networkInterfaceEntity in entityCollection)
                {
                    items.Add(GetModelFromEntities(networkInterfaceEntity));
                }

                return items;
            }
        }

        protected override CALLAREL.CFEModel.Models.NetworkInterfaceModel GetModelFromEntities(Guid id)
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                // Find returns null for an unknown ID, and that becomes a null model rather than
                // an exception. Mapping runs inside the using block, so the entity's
                // sensor_interface is read while the context is still open.
                var networkInterfaceEntity = context.network_interface.Find(id);

                return networkInterfaceEntity == null ? null : GetModelFromEntities(networkInterfaceEntity);
            }
        }

        private NetworkInterfaceModel GetModelFromEntities(network_interface networkInterfaceEntity)
        {
            var item = new NetworkInterfaceModel();

            // The shared config and sensor-interface fields come from the sensor_interface row.
            // Only the protocol, IP address and port are stored on network_interface.
            populateConfigModelProperties(item, networkInterfaceEntity.sensor_interface);
            populateSensorInterfaceModelProperties(item, networkInterfaceEntity.sensor_interface);

            item.NetworkProtocol = _reference.NetworkProtocols[networkInterfaceEntity.network_protocol_id];
            item.IpAddress = networkInterfaceEntity.ip_address;
            item.PortNo = networkInterfaceEntity.port_no;

            return item;
        }

        public override void Add(NetworkInterfaceModel item, callarelEntities context)    
        {
            _logger.Trace("Adding NetworkInterfaceModel with ID {0}.", item.ID);

            var entity = new network_interface();
            // A fresh sensor_interface is attached before the transfer, so transferDataToEntities
            // finds a non-null navigation and skips its Find lookup.
            entity.sensor_interface = new sensor_interface();

            transferDataToEntities(item, entity, context);

            // Both new entities go into the context as Added and are inserted together when the
            // caller saves.
            context.Set<sensor_interface>().Add(entity.sensor_interface);
            context.Set<network_interface>().Add(entity);
        }

        public override void Edit(NetworkInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Editing NetworkInterfaceModel with ID {0}.", item.ID);

            // Edit acts as an upsert: an ID that is not found is handed to Add instead of failing.
            var entity = context.network_interface.Find((Guid)item.ID);
            if (entity == null)
            {
                _logger.Trace("NetworkInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, entity, context);
            // Marking both entities Modified makes a later save write every column of both rows,
            // not only the ones that changed.
            context.Entry(entity.sensor_interface).State = (EntityState.Modified);
            context.Entry(entity).State = EntityState.Modified;
        }

        public override void Delete(NetworkInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Deleting NetworkInterfaceModel with ID {0}.", item.ID);

            var networkInterfaceEntity = context.network_interface.Find((Guid)item.ID);
            if (networkInterfaceEntity == null) return;

            if (networkInterfaceEntity.sensor_interface == null)  // it is possible but it didn't show up on its own.
            {
                // When the navigation is empty, the sensor_interface is loaded by its key. One
                // already marked Deleted in this context is not linked again.
                var sensorInderfaceEntity = context.sensor_interface.Find(networkInterfaceEntity.sensor_interface_id);
                if (sensorInderfaceEntity != null && context.Entry(sensorInderfaceEntity).State != EntityState.Deleted)
                    networkInterfaceEntity.sensor_interface = sensorInderfaceEntity;
            }

            // Delete the sensor_interface as well since we don't have it as a cascade in our Entity model.
            if (networkInterfaceEntity.sensor_interface != null) 
                context.Entry(networkInterfaceEntity.sensor_interface).State = EntityState.Deleted;

            // The network_interface row is marked last. Both removals run together when the caller
            // saves.
            context.Entry(networkInterfaceEntity).State = (EntityState.Deleted);

        }


        //Helper Methods
        private void transferDataToEntities(NetworkInterfaceModel item, network_interface networkInterfaceEntity, callarelEntities context)
        {
            // A tracked entity found by Edit may not have its sensor_interface loaded, so it is
            // fetched by sensor_interface_id before the shared fields are copied onto it.
            if (networkInterfaceEntity.sensor_interface == null)
            {
                networkInterfaceEntity.sensor_interface = context.sensor_interface.Find(networkInterfaceEntity.sensor_interface_id);
            }

            transferSensorIntModelToSensorIntEntity(item, networkInterfaceEntity.sensor_interface, context);

            // item.NetworkProtocol must be set; only its ID is stored.
            networkInterfaceEntity.network_protocol_id = item.NetworkProtocol.ID;
            networkInterfaceEntity.ip_address = item.IpAddress;
            networkInterfaceEntity.port_no = item.PortNo;
        }
    }
}
