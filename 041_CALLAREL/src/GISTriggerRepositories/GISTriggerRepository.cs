using System;
using System.Collections.Generic;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Data;
using CALLAREL.GISTriggerModel;
using CALLAREL.TriggerActionModel;
using NLog;

namespace CALLAREL.GISTriggerRepositories {
  /// <summary>
  /// A repository to handle working with GIS trigger definitions.
  /// </summary>
  public class GISTriggerRepository : IRepository<GISTriggerDefinition, callarelEntities>, IDisposable {

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// A reference instance to data that doesn't change for a given ship and CFE configuration.
    /// </summary>
    private readonly ReferenceModel _reference = ReferenceModel.Instance;

    /// <summary>
    /// Used when disposing of the object.
    /// </summary>
    protected bool _disposed = false;

    /// <summary>
    /// Access to the app settings.
    /// </summary>
    private readonly IAppSettingsRepository _appSettings;

    private IRepository<ServiceAction, callarelEntities> _serviceActionRepository;
    private IRepository<EmailAction, callarelEntities> _emailActionRepository;
    private IRepository<EventAction, callarelEntities> _eventActionRepository;
    private IRepository<CustomMessageAction, callarelEntities> _customMessageActionRepository;
    private IRepository<RestApiAction, callarelEntities> _restApiActionRepository;
    private IRepository<LoggingControlAction, callarelEntities> _loggingControlActionRepository;
    private IRepository<MarkCruiseLegAction, callarelEntities> _markCruiseLegActionRepository;

    /// <summary>
    /// Constructor
    /// </summary>
    public GISTriggerRepository(
      IAppSettingsRepository appSettingsRepository,
      IRepository<ServiceAction, callarelEntities> serviceActionRepository,
      IRepository<EmailAction, callarelEntities> emailActionRepository,
      IRepository<EventAction, callarelEntities> eventActionRepository,
      IRepository<CustomMessageAction, callarelEntities> customMessageActionRepository,
      IRepository<RestApiAction, callarelEntities> restApiActionRepository,
      IRepository<LoggingControlAction, callarelEntities> loggingControlActionRepository,
      IRepository<MarkCruiseLegAction, callarelEntities> markCruiseLegActionRepository) {
      _appSettings = appSettingsRepository;
      _serviceActionRepository = serviceActionRepository;
      _emailActionRepository = emailActionRepository;
      _eventActionRepository = eventActionRepository;
      _customMessageActionRepository = customMessageActionRepository;
      _restApiActionRepository = restApiActionRepository;
      _loggingControlActionRepository = loggingControlActionRepository;
      _markCruiseLegActionRepository = markCruiseLegActionRepository;
    }

    /// <summary>
    /// Adds a GIS trigger defintion.
    /// </summary>
    /// <param name="item">The model object to add to the database.</param>
    public void Add(GISTriggerDefinition item) {
      using (callarelEntities context = new callarelEntities()) {
        Add(item, context);
        context.SaveChanges();
      }
    }

    /// <summary>
    /// Adds a GIS trigger definition.
    /// </summary>
    /// <param name="item">The GIS trigger defintion to add to the database.</param>
    /// <param name="context">Entity context to add the GIS trigger definition to.</param>
    public void Add(GISTriggerDefinition item, callarelEntities context) {
      // Nothing is saved here. The caller owns the context and must call SaveChanges, as the
      // one-argument overload does.
      _logger.Trace("Adding GISTriggerDefinition with ID {0}.", item.ID);
      var entity = new gis_trigger_def();
      transferDataToEntities(item, entity, context);
      context.Set<gis_trigger_def>().Add(entity);
    }

    /// <summary>
    /// Removes a GIS trigger defintion.
    /// </summary>
    /// <param name="item">The GIS trigger definition to remove.</param>
    public void Delete(GISTriggerDefinition item) {
      using (callarelEntities context = new callarelEntities()) {
        Delete(item, context);
        context.SaveChanges();
      }
    }

    /// <summary>
    /// Removes a GIS trigger defintion.
    /// </summary>
    /// <param name="item">The GIS trigger definition to remove.</param>
    /// <param name="context">Entity context to use for the delete.</param>
    public void Delete(GISTriggerDefinition item, callarelEntities context) {
      // Nothing is saved here. An ID not found in the database makes this a silent no-op.
      _logger.Trace("Deleting GISTriggerDefinition with ID {0}.", item.ID);
      var entity = context.gis_trigger_def.Find(item.ID);
      if (entity != null) {
        // Remove the point manually.
        if (entity.user_geographic_point != null) {
          // The point is its own row, so it is marked deleted alongside the trigger rather than
          // left behind.
          context.Entry(entity.user_geographic_point).State = System.Data.Entity.EntityState.Deleted;
        }
        // Remove the actions manually.
        entity.gis_trigger_def_action.Clear();
        // Remove the GIS trigger.
        context.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
      }
    }

    /// <summary>
    /// Modifies a GIS trigger definition
    /// </summary>
    /// <param name="item">The GIS trigger defintion to edit.</param>
    public void Edit(GISTriggerDefinition item) {
      using (callarelEntities context = new callarelEntities()) {
        Edit(item, context);
        context.SaveChanges();
      }
    }

    /// <summary>
    /// Modifies a GIS trigger definition.
    /// </summary>
    /// <param name="item">The GIS trigger definition to edit.</param>
    /// <param name="context">Entity context to edit the GIS trigger definition in.</param>
    public void Edit(GISTriggerDefinition item, callarelEntities context) {
      // Works as an upsert. A missing ID is added, not rejected. The caller still has to call
      // SaveChanges.
      _logger.Trace("Editing GISTriggerDefinition with ID {0}.", item.ID);
      var entity = context.gis_trigger_def.Find(item.ID);
      // The trigger doesn't exist yet, create it.
      if (entity == null) {
        _logger.Trace("GISTriggerDefinition with ID {0} is not in the database.  Adding instead.", item.ID);
        Add(item, context);
      }
      // The trigger exists, edit it.
      else {
        transferDataToEntities(item, entity, context);
        // Setting Modified marks every scalar column for update, not only the ones that changed.
        context.Entry(entity).State = System.Data.Entity.EntityState.Modified;
      }
    }

    /// <summary>
    /// Returns all GIS trigger definitions.
    /// </summary>
    /// <returns>Collection of GIS trigger definitions.</returns>
    public IEnumerable<GISTriggerDefinition> SelectAll() {
      using (callarelEntities context = new callarelEntities()) {
        var shipID = _appSettings.GetCurrentShipID();
        var entities = context.gis_trigger_def
          .Where(e => e.ship_id == shipID)
          .ToList();
        var model = new List<GISTriggerDefinition>();
        // Conversion reads navigation properties, so it has to finish inside the using block,
        // before the context is disposed.
        for (int i = 0; i < entities.Count(); i++) {
          model.Add(getModelFromEntities(entities[i]));
        }
        return model;
      }
    }

    /// <summary>
    /// Selects a specific GIS trigger definition.
    /// </summary>
    /// <param name="id">The ID of the GIS trigger definition being retrieved.</param>
    /// <returns>GIS trigger definition requested.  Null if it is not found.</returns>
    public GISTriggerDefinition SelectById(object id) {
      using (callarelEntities context = new callarelEntities()) {
        // The id must be a boxed Guid; any other type throws InvalidCastException. Unlike
        // SelectAll, no ship filter is applied.
        var entity = context.gis_trigger_def.Find((Guid)id);
        if (entity == null) {
          return null;
        }
        else {
          return getModelFromEntities(entity);
        }
      }
    }

    /// <summary>
    /// Transfers data from the model object into the entity object.
    /// </summary>
    /// <param name="model">Data values to transfer.</param>
    /// <param name="entity">Object receiving the data.</param>
    /// <param name="context">Entity context to pull new associated entities into.</param>
    private void transferDataToEntities(GISTriggerDefinition model, gis_trigger_def entity, callarelEntities context) {
      // On Edit, Find matched this same ID, so the key is rewritten with its current value.
      entity.gis_trigger_def_id = model.ID;
      entity.ship_id = model.ShipID;
      // TriggerType must not be null. A null ReferencePort is allowed and stores a null port_id.
      entity.gis_trigger_type_id = model.TriggerType.ID;
      entity.trigger_name = model.TriggerName;
      entity.trigger_desc = model.TriggerDescription;
      entity.radius_nautical_miles = model.RadiusNauticalMiles;
      entity.port_id = model.ReferencePort?.ID;
      entity.is_active = model.IsActive;

      // Update point (create, update, or delete).
      var modelPoint = entity.user_geographic_point == null ? null : new GeographicPointModel(entity.user_geographic_point);
      var newPoint = model.ReferencePoint;
      // Object.Equals treats two nulls as equal, so a trigger with no point before or after skips
      // this block.
      if (!Object.Equals(modelPoint, newPoint)) {
        // It's a new point, create it.
        if (modelPoint == null) {
          // The new row keeps the incoming point ID and is saved through the relationship when the
          // context is saved.
          entity.user_geographic_point = new user_geographic_point {
            user_geographic_point_id = newPoint.ID,
            latitude = newPoint.Point.Latitude,
            longitude = newPoint.Point.Longitude
          };
        }
        // It's been deleted, remove it.
        else if (newPoint == null) {
          // Removing through the set deletes the point row itself, not only the link from the
          // trigger.
          context.user_geographic_point.Remove(entity.user_geographic_point);
        }
        // It's been edited, update it.
        else {
          // A point's ID may not change during an edit. Only its coordinates are updated in place.
          if (modelPoint.ID != newPoint.ID) throw new InvalidOperationException("Incoming GISTriggerDefinition has changed the ReferencePoint's ID.");
          entity.user_geographic_point.latitude = newPoint.Point.Latitude;
          entity.user_geographic_point.longitude = newPoint.Point.Longitude;
        }
      }

      // Add or update new/modified trigger actions.
      foreach (var triggerActionDir in model.Actions) {
        // Actions are matched by trigger action ID. If the same action is listed twice, the second
        // pass finds the row just added, so the last direction wins.
        var triggerAction = entity.gis_trigger_def_action.FirstOrDefault(a => a.trigger_action_id == triggerActionDir.TriggerAction.ID);
        if (triggerAction == null) {
          entity.gis_trigger_def_action.Add(new gis_trigger_def_action {
            gis_trigger_def_id = model.ID,
            trigger_action_id = triggerActionDir.TriggerAction.ID,
            gis_trigger_direction_id = triggerActionDir.TriggerDirection.ID
          });
        }
        else if (triggerAction.gis_trigger_direction_id != triggerActionDir.TriggerDirection.ID) {
          triggerAction.gis_trigger_direction_id = triggerActionDir.TriggerDirection.ID;
        }
      }
      // Remove old trigger actions that are no longer there.
      var deletedRecords = entity.gis_trigger_def_action.Where(a => !model.Actions.Select(action => action.TriggerAction.ID).Contains(a.trigger_action_id)).ToList();
      // deletedRecords is a separate list, so removing from the live collection does not disturb
      // the loop. For example, stored A, B, C against incoming A, C removes only B.
      for (int i = 0; i < deletedRecords.Count(); i++) {
        entity.gis_trigger_def_action.Remove(deletedRecords[i]);
      }
    }

    /// <summary>
    /// Converts the entity-level object into a model-level object.
    /// </summary>
    /// <param name="entity">The entity-level object to convert.</param>
    /// <returns>Model-level object.</returns>
    private GISTriggerDefinition getModelFromEntities(gis_trigger_def entity) {
      var model = new GISTriggerDefinition();

      model.ID = entity.gis_trigger_def_id;
      model.ShipID = entity.ship_id;
      // The reference lookups here and for port and direction throw KeyNotFoundException for an ID
      // missing from the reference data.
      model.TriggerType = _reference.GISTriggerTypes[entity.gis_trigger_type_id];
      model.TriggerName = entity.trigger_name;
      model.TriggerDescription = entity.trigger_desc;
      model.RadiusNauticalMiles = entity.radius_nautical_miles;
      model.ReferencePort = !entity.port_id.HasValue ? null : _reference.Ports[entity.port_id.Value];
      model.ReferencePoint = entity.user_geographic_point == null ? null : new GeographicPointModel(entity.user_geographic_point);
      model.IsActive = entity.is_active;

      model.Actions = new List<TriggerActionWithDirection>();
      foreach (var action in entity.gis_trigger_def_action) {
        var triggerActionModel = getTriggerActionModel(action);
        model.Actions.Add(new TriggerActionWithDirection {
          TriggerAction = triggerActionModel,
          TriggerDirection = _reference.GISTriggerDirections[action.gis_trigger_direction_id]
        });
      }

      return model;
    }

    /// <summary>
    /// Provided a table entity for the gis_trigger_def_action it returns a model of the action it contains.
    /// </summary>
    /// <param name="tda">The OR mapped object.</param>
    /// <returns>An instance of the object the action represents.</returns>
    private BaseTriggerActionModel getTriggerActionModel(gis_trigger_def_action tda) {
      // Each action type ID maps to the repository that loads that action. Any ID not listed,
      // including 4, throws. That aborts loading the whole trigger and, from SelectAll, the whole
      // list.
      switch (tda.trigger_action.trigger_action_type_id) {
        case 1:
          return _serviceActionRepository.SelectById(tda.trigger_action_id);
        case 2:
          return _eventActionRepository.SelectById(tda.trigger_action_id);
        case 3:
          return _emailActionRepository.SelectById(tda.trigger_action_id);
        case 5:
          return _customMessageActionRepository.SelectById(tda.trigger_action_id);
        case 6:
          return _restApiActionRepository.SelectById(tda.trigger_action_id);
        case 7:
          return _loggingControlActionRepository.SelectById(tda.trigger_action_id);
        case 8:
          return _markCruiseLegActionRepository.SelectById(tda.trigger_action_id);
        default:
          throw new NotImplementedException($"Can't get trigger action for type {tda.trigger_action.trigger_action_type.trigger_action_type_name} ({tda.trigger_action.trigger_action_type.trigger_action_type_id}).");
      }
    }

    /// <summary>
    /// No context is held between calls, since each one lives inside a using block, so there is
    /// nothing to release here.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!this._disposed) {
        if (disposing) {
        }
      }
      _disposed = true;
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
