/*
 * Maps derived data field definitions between the model layer and the database, where each field
 * is stored as a derived_data_field_def row joined to a parent data_field_definition row. Reads
 * open their own short-lived context and scope the list to the current ship through that parent
 * row. Add, Edit and Delete work on a context supplied by the caller and only stage changes;
 * nothing is saved here. Both write paths go through transferDataToEntities, which fills the
 * parent definition before the derived row copies its key.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

using NLog;

using CALLAREL.AppSettingsRepositories;

using CALLAREL.LORRAZO.DAL;

using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Repositories_EF
{
  internal sealed class DerivedDataFieldDefRepository : ConfigModelRepository<DerivedDataFieldDefModel, callarelEntities>
  {
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public DerivedDataFieldDefRepository(IAppSettingsRepository appSettingsRepository)
      : base(appSettingsRepository)
      {
      }

    #region - Overrides -
    /// <summary>
    /// Include pulls each parent definition in with the same query, so the mapping below can read
    /// it without a separate fetch per row. Rows whose definition belongs to another ship are
    /// excluded by the Where clause.
    /// </summary>
    protected override List<DerivedDataFieldDefModel> GetAggregateCollection()
      {
      using (callarelEntities context = new callarelEntities())
        {
        int shipID = _appSettings.GetCurrentShipID();

        List<derived_data_field_def> entities = context.derived_data_field_def.Include(e => e.data_field_definition)
                                                                               .Where(e => e.data_field_definition.ship_id == shipID).ToList();
        List<DerivedDataFieldDefModel> models = new List<DerivedDataFieldDefModel>();
        foreach (derived_data_field_def entity in entities)
          {
          models.Add(GetModelFromEntities(entity));
          }

        return models;
        }
      }

    /// <summary>
    /// Looks up by primary key only, with no ship filter, and returns null when no row has this ID.
    /// </summary>
    protected override DerivedDataFieldDefModel GetModelFromEntities(Guid id)
      {
      using (callarelEntities context = new callarelEntities())
        {
        derived_data_field_def entity = context.derived_data_field_def.Find(id);

        return entity != null ? GetModelFromEntities(entity) : null;
        }
      }

    /// <summary>
    /// Both rows are created new, so transferDataToEntities sees a non-null definition and skips
    /// its database lookup. The two rows are only staged in the caller's context.
    /// </summary>
    public override void Add(DerivedDataFieldDefModel item, callarelEntities context)
      {
      _logger.Trace("Adding DerivedDataFieldDefModel with ID {0}.", item.ID);

      derived_data_field_def derivedDataFieldDefEntity = new derived_data_field_def();
      derivedDataFieldDefEntity.data_field_definition = new data_field_definition();

      transferDataToEntities(item, derivedDataFieldDefEntity, context);

      context.Set<data_field_definition>().Add(derivedDataFieldDefEntity.data_field_definition);
      context.Set<derived_data_field_def>().Add(derivedDataFieldDefEntity);
      }

    /// <summary>
    /// Acts as an upsert: an ID not found in the database is passed to Add, so callers may use Edit
    /// for new items.
    /// </summary>
    public override void Edit(DerivedDataFieldDefModel item, callarelEntities context)
      {
      _logger.Trace("Editing DerivedDataFieldDefModel with ID {0}.", item.ID);
      derived_data_field_def entity = context.derived_data_field_def.Find(item.ID);
      if (entity == null)
        {
        _logger.Trace("DerivedDataFieldDefModel with ID {0} is not in the database.  Adding instead.", item.ID);
        Add(item, context);
        return;
        }

      transferDataToEntities(item, entity, context);

      // Both rows are marked Modified, since the transfer writes fields on each of them. Rows
      // still waiting to be inserted stay as added.
      if (context.Entry(entity.data_field_definition).State != System.Data.Entity.EntityState.Added)
        context.Entry(entity.data_field_definition).State = System.Data.Entity.EntityState.Modified;
      if (context.Entry(entity).State != System.Data.Entity.EntityState.Added)
        context.Entry(entity).State = System.Data.Entity.EntityState.Modified;
      }


    /// <summary>
    /// Deleting an unknown ID does nothing. When the derived row exists, its parent definition row
    /// is deleted along with it.
    /// </summary>
    public override void Delete(DerivedDataFieldDefModel item, callarelEntities context)
      {
      _logger.Trace("Deleting DerivedDataFieldDefModel with ID {0}.", item.ID);
      derived_data_field_def entity = context.derived_data_field_def.Find(item.ID);
      if (entity == null)
        {
        return;
        }

      // If the navigation is not loaded, the definition is fetched by its foreign key; one already
      // marked Deleted in this context is left alone so it is not marked twice.
      if (entity.data_field_definition == null)
        {
        data_field_definition dataFieldDefEntity = context.data_field_definition.Find(entity.data_field_def_id);
        if (dataFieldDefEntity != null && context.Entry(dataFieldDefEntity).State != System.Data.Entity.EntityState.Deleted)
          {
          entity.data_field_definition = dataFieldDefEntity;
          }
        }

      if (entity.data_field_definition != null)
        {
        context.Entry(entity.data_field_definition).State = System.Data.Entity.EntityState.Deleted;
        }

      context.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
      }

    #endregion - Overrides -

    #region - GetModel Methods -

    /// <summary>
    /// The shared config properties and the data-field properties both come from the parent
    /// definition row; only position and result name are read from the derived row itself.
    /// </summary>
    private DerivedDataFieldDefModel GetModelFromEntities(derived_data_field_def derivedDataFieldDefEntity)
      {
      DerivedDataFieldDefModel model = new DerivedDataFieldDefModel();

      // Populate base config model properties.
      populateConfigModelProperties(model, derivedDataFieldDefEntity.data_field_definition);

      populateDataFieldDefModelProperties(model, derivedDataFieldDefEntity.data_field_definition);
      model.DataFieldPosition = derivedDataFieldDefEntity.data_field_position;
      model.CalcResultName = derivedDataFieldDefEntity.calc_result_name;

      return model;

      }

    #endregion - GetModel Methods -

    #region - Transfer Methods -

    /// <summary>
    /// Writes the model into both rows. The caller must supply a derived row whose definition is
    /// either attached or findable through data_field_def_id.
    /// </summary>
    private void transferDataToEntities(DerivedDataFieldDefModel item, derived_data_field_def derivedDataFieldDefEntity, callarelEntities context)
      {
      // If the data field definition is not set, then find the data field definition in the database.
      if (derivedDataFieldDefEntity.data_field_definition == null)
        {
        derivedDataFieldDefEntity.data_field_definition = context.data_field_definition.Find(derivedDataFieldDefEntity.data_field_def_id);
        }

      transferDataFieldDefModelToDataFieldDefEntity(item, derivedDataFieldDefEntity.data_field_definition, context);
      // Copied after the definition fields are written, so the derived row's foreign key matches
      // whatever key the definition row ends up with.
      derivedDataFieldDefEntity.data_field_def_id = derivedDataFieldDefEntity.data_field_definition.data_field_def_id;
      derivedDataFieldDefEntity.data_field_position = item.DataFieldPosition;
      derivedDataFieldDefEntity.calc_result_name = item.CalcResultName;

      // Get parent DerivedMessageDefID from item
      RelationshipModel parentRelationship = item.Relationships.FirstOrDefault(r => r.Type == RelationshipType.OwnedBy
                                                                                    && r.RelatedConfigModel is DerivedMessageDefModel);
      if (parentRelationship != null)
        {
        derivedDataFieldDefEntity.data_field_definition.message_definition_id = parentRelationship.RelatedConfigModel.ID;
        }

      }

    #endregion - Transfer Methds -
    }
}
