/*
 * Maps sensor_interface rows whose type name is "SAMOS Derived" to and from
 * SamosDerivedInterfaceModel for the current ship. No second table is involved: every field comes
 * from sensor_interface, so each write touches that single row. Reads open their own context,
 * while Add, Edit and Delete work in the caller's context and only stage states for its save.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    internal sealed class SamosDerivedInterfaceRepository : ConfigModelRepository<SamosDerivedInterfaceModel, CALLAREL.LORRAZO.DAL.callarelEntities>
    {
        #region Constructor and fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public SamosDerivedInterfaceRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository) { }

        #endregion

        protected override List<SamosDerivedInterfaceModel> GetAggregateCollection()
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                int shipID = _appSettings.GetCurrentShipID();
                // The type is matched by its name string, so a sensor_interface_type stored under
                // a different name contributes no rows. The ship filter limits the list to the
                // current ship.
                List<sensor_interface> entityCollection = context.sensor_interface.Where(e => e.ship_id == shipID && e.sensor_interface_type.sensor_interface_type_name == "SAMOS Derived").ToList();
                
                List<SamosDerivedInterfaceModel> items = new List<SamosDerivedInterfaceModel>();

                foreach (var derivedInterfaceEntity in entityCollection)
                {
                    items.Add(GetModelFromEntities(derivedInterfaceEntity));
                }

                return items;
            }
        }

        protected override CALLAREL.CFEModel.Models.SamosDerivedInterfaceModel GetModelFromEntities(Guid id)
        {
            using (var context = new CALLAREL.LORRAZO.DAL.callarelEntities())
            {
                // With the type check, an ID that belongs to another kind of sensor interface
                // returns null rather than being mapped as a SAMOS Derived model.
                var derivedInterfaceEntity = context.sensor_interface.FirstOrDefault(i => i.sensor_interface_id == id && i.sensor_interface_type.sensor_interface_type_name == "SAMOS Derived");

                return derivedInterfaceEntity == null ? null : GetModelFromEntities(derivedInterfaceEntity);
            }
        }

        private SamosDerivedInterfaceModel GetModelFromEntities(sensor_interface derivedInterfaceEntity)
        {
            var item = new SamosDerivedInterfaceModel();

            // Both helpers read the same sensor_interface row, because this model has no columns
            // elsewhere.
            populateConfigModelProperties(item, derivedInterfaceEntity);
            populateSensorInterfaceModelProperties(item, derivedInterfaceEntity);

            return item;
        }

        public override void Add(SamosDerivedInterfaceModel item, callarelEntities context)    
        {
            _logger.Trace("Adding SamosDerivedInterfaceModel with ID {0}.", item.ID);

            // Only a sensor_interface row is created, and this method sets no type on it itself.
            var entity = new sensor_interface();

            transferDataToEntities(item, entity, context);

            context.Set<sensor_interface>().Add(entity);
        }

        public override void Edit(SamosDerivedInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Editing SamosDerivedInterfaceModel with ID {0}.", item.ID);

            // Edit and Delete look up the row by ID alone with Find, without the type filter the
            // reads use. An unknown ID here is passed on to Add.
            var entity = context.sensor_interface.Find((Guid)item.ID);
            if (entity == null)
            {
                _logger.Trace("SamosDerivedInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID);
                Add(item, context);
                return;
            }

            transferDataToEntities(item, entity, context);
            // Marking the row Modified makes the save write every column.
            context.Entry(entity).State = EntityState.Modified;
        }

        public override void Delete(SamosDerivedInterfaceModel item, callarelEntities context)
        {
            _logger.Trace("Deleting SamosDerivedInterfaceModel with ID {0}.", item.ID);

            var entity = context.sensor_interface.Find((Guid)item.ID);
            if (entity == null) return;

            // Delete does nothing for an unknown ID; a found row is removed when the caller saves.
            context.Entry(entity).State = (EntityState.Deleted);
        }


        //Helper Methods
        private void transferDataToEntities(SamosDerivedInterfaceModel item, sensor_interface derivedInterfaceEntity, callarelEntities context)
        {
            // All copying is delegated to the shared sensor-interface transfer.
            transferSensorIntModelToSensorIntEntity(item, derivedInterfaceEntity, context);
        }
    }
}
