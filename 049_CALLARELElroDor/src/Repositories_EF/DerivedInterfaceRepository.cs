/*
 * Maps derived sensor interfaces between the model layer and the database, where each one is a
 * sensor_interface row whose type is named "Derived". Reads open their own context, and the list
 * is limited to the current ship. Add, Edit and Delete stage changes on a context owned by the
 * caller, and the row's fields are written by a shared helper in the base repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NLog;

using CALLAREL.AppSettingsRepositories;

using CALLAREL.LORRAZO.DAL;

using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Repositories_EF
{
  internal sealed class DerivedInterfaceRepository : ConfigModelRepository<DerivedInterfaceModel, callarelEntities>
  { 
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public DerivedInterfaceRepository(IAppSettingsRepository appSettingsRepository)
      : base(appSettingsRepository)
      {
      }

    #region - Overrides -
    /// <summary>
    /// Rows of other interface types or other ships are excluded, so the result holds only this
    /// ship's derived interfaces.
    /// </summary>
    protected override List<DerivedInterfaceModel> GetAggregateCollection()
      {
      using (callarelEntities context = new callarelEntities())
        {
        int shipID = _appSettings.GetCurrentShipID();

        List<sensor_interface> entities = context.sensor_interface.Where(e => e.ship_id == shipID && e.sensor_interface_type.sensor_interface_type_name == "Derived").ToList();
        List<DerivedInterfaceModel> models = new List<DerivedInterfaceModel>();
        foreach (sensor_interface entity in entities)
          {
          models.Add(GetModelFromEntities(entity));
          }

        return models;
        }
      }

    /// <summary>
    /// The type filter means an ID belonging to a non-derived interface returns null, the same as
    /// an ID that does not exist.
    /// </summary>
    protected override DerivedInterfaceModel GetModelFromEntities(Guid id)
      {
      using (callarelEntities context = new callarelEntities())
        {
        sensor_interface entity = context.sensor_interface.FirstOrDefault(i => i.sensor_interface_id == id 
                                                                               && i.sensor_interface_type.sensor_interface_type_name == "Derived");

        return entity != null ? GetModelFromEntities(entity) : null;
        }
      }

    public override void Add(DerivedInterfaceModel item, callarelEntities context)
      {
      _logger.Trace("Adding DerivedInterfaceModel with ID {0}.", item.ID);
      sensor_interface derivedInterfaceEntity = new sensor_interface();

      transferDataToEntities(item, derivedInterfaceEntity, context);

      context.Set<sensor_interface>().Add(derivedInterfaceEntity);
      }

    /// <summary>
    /// Find matches on ID alone without checking the interface type, so any sensor_interface with
    /// this ID is overwritten. A missing ID falls back to Add.
    /// </summary>
    public override void Edit(DerivedInterfaceModel item, callarelEntities context)
      {
      _logger.Trace("Editing DerivedInterfaceModel with ID {0}.", item.ID);
      sensor_interface entity = context.sensor_interface.Find(item.ID);
      if (entity == null)
        {
        _logger.Trace("DerivedInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID);
        Add(item, context);
        return;
        }

      transferDataToEntities(item, entity, context);
      context.Entry(entity).State = System.Data.Entity.EntityState.Modified;
      }


    /// <summary>
    /// Only the sensor_interface row is marked Deleted; an unknown ID returns without change. As in
    /// Edit, the type is not checked.
    /// </summary>
    public override void Delete(DerivedInterfaceModel item, callarelEntities context)
      {
      _logger.Trace("Deleting DerivedInterfaceModel with ID {0}.", item.ID);
      sensor_interface entity = context.sensor_interface.Find(item.ID);
      if (entity == null)
        {
        return;
        }

      context.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
      }

    #endregion - Overrides -

    #region - GetModel Methods -

    private DerivedInterfaceModel GetModelFromEntities(sensor_interface derivedInterfaceEntity)
      {
      DerivedInterfaceModel model = new DerivedInterfaceModel();

      // Populate base config model properties.
      populateConfigModelProperties(model, derivedInterfaceEntity);

      populateSensorInterfaceModelProperties(model, derivedInterfaceEntity);

      return model;
      }

    #endregion - GetModel Methods -

    #region - Transfer Methods -

    /// <summary>
    /// All fields are written by the base helper; no derived-specific fields exist beyond the
    /// shared sensor interface ones.
    /// </summary>
    private void transferDataToEntities(DerivedInterfaceModel item, sensor_interface derivedInterfaceEntity, callarelEntities context)
      {
      transferSensorIntModelToSensorIntEntity(item, derivedInterfaceEntity, context);
      }

    #endregion - Transfer Methds -
    }
}
