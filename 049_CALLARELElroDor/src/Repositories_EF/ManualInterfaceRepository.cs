using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;


namespace CALLAREL.ElroDor.Repositories_EF
{
   /// <summary>
   /// Repository for ManualInterfaceModel objects that uses Entity Framework.
   /// </summary>
   internal sealed class ManualInterfaceRepository : ConfigModelRepository<ManualInterfaceModel, callarelEntities>
   {
      #region Constructors

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="appSettingsRepository">Repository for getting application settings.</param>
      public ManualInterfaceRepository( IAppSettingsRepository appSettingsRepository )
         : base( appSettingsRepository )
      {

      }

      #endregion


      #region Entity Transfer Methods

      /// <summary>
      /// Gets a list of models for all entities in the database.
      /// </summary>
      /// <returns>List of ManualInterfaceModels representing all entities in the database.</returns>
      protected override List<ManualInterfaceModel> GetAggregateCollection()
      {
         List<ManualInterfaceModel> manualInterfaceModels = new List<ManualInterfaceModel>();

         using( callarelEntities context = new callarelEntities() )
         {
            //  Get the ship ID of the satellite we're configuring.
            int shipID = _appSettings.GetCurrentShipID();

            // The ship ID is stored on the parent sensor_interface, which is included so the
            // filter and the model mapping can use it.
            List<manual_interface> manualInterfaceEntityList = context.manual_interface.Include( e => e.sensor_interface )
                                                                      .Where( e => e.sensor_interface.ship_id == shipID ).ToList();
            foreach( manual_interface manualInterfaceEntity in manualInterfaceEntityList )
            {
               manualInterfaceModels.Add( GetModelFromEntities( manualInterfaceEntity ) );
            }
         }
         return manualInterfaceModels;
      }


      /// <summary>
      /// Get the model with the given ID from the database.
      /// </summary>
      /// <param name="id">ID used to pull the model from the database.</param>
      /// <returns>ManualInterfaceModel from the database that has the given ID.
      /// NULL is returned if no item exists in the database with the given ID.</returns>
      protected override ManualInterfaceModel GetModelFromEntities( Guid id )
      {
         using( callarelEntities context = new callarelEntities() )
         {
            manual_interface manualInterfaceEntity = context.manual_interface.Find( id );
            return manualInterfaceEntity == null ? null : GetModelFromEntities( manualInterfaceEntity );
         }
      }

        
      /// <summary>
      /// Transfers data from the Entity Framework manual_interface object to an CALLARELEdit ManualInterfaceModel object.
      /// </summary>
      /// <param name="manualInterfaceEntity">Data object storing values from the database.</param>
      /// <returns>ManualInterfaceModel object populated with data from the given data object.</returns>
      private ManualInterfaceModel GetModelFromEntities( manual_interface manualInterfaceEntity )
      {
         ManualInterfaceModel manualInterfaceModel = new ManualInterfaceModel();
         // The shared properties come from the parent sensor_interface; only the port number is
         // read from the manual_interface row.
         populateConfigModelProperties( manualInterfaceModel, manualInterfaceEntity.sensor_interface );
         populateSensorInterfaceModelProperties( manualInterfaceModel, manualInterfaceEntity.sensor_interface );
         manualInterfaceModel.PortNo = manualInterfaceEntity.port_no;
         return manualInterfaceModel;
      }
      #endregion


      #region Data Modification Methods

      /// <summary>
      /// Adds a new ManualInterfaceModel to the database.
      /// </summary>
      /// <param name="item">New ManualInterfaceModel object to add to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Add( ManualInterfaceModel item, callarelEntities context )
      {
         _logger.Trace( "Adding ManualInterfaceModel with ID {0}.", item.ID );

         manual_interface manualInterfaceEntity = new manual_interface();
         // A new parent is created first so that the transfer step fills it instead of looking one
         // up by an unset ID.
         manualInterfaceEntity.sensor_interface = new sensor_interface();
         transferDataToEntities( item, manualInterfaceEntity, context );
         // The parent and the child are both added so that they are inserted in the same save.
         context.sensor_interface.Add(manualInterfaceEntity.sensor_interface );
         context.manual_interface.Add( manualInterfaceEntity );
      }


      /// <summary>
      /// Edits the entity in the database corresponding to the given manual interface model object.
      /// </summary>
      /// <param name="item">Updated ManualInterfaceModel object from which changes will be applied 
      /// to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Edit( ManualInterfaceModel item, callarelEntities context )
      {
         _logger.Trace( "Editing ManualInterfaceModel with ID {0}.", item.ID );

         manual_interface manualInterfaceEntity = context.manual_interface.Find( item.ID );
         if( manualInterfaceEntity == null )
         {
            _logger.Trace( "ManualInterfaceModel with ID {0} is not in the database.  Adding instead.", item.ID );
            Add( item, context );
            return;
         }

         transferDataToEntities( item, manualInterfaceEntity, context );
         // Both rows are marked as modified, because the edited values are split between the
         // parent table and the child table.
         context.Entry( manualInterfaceEntity.sensor_interface ).State = EntityState.Modified;
         context.Entry( manualInterfaceEntity ).State = EntityState.Modified;
      }


      /// <summary>
      /// Deletes the entity in the database corresponding to the given manual interface model object.
      /// </summary>
      /// <param name="item">Manual interface model containing unique ID used for lookup in the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Delete( ManualInterfaceModel item, callarelEntities context )
      {
         _logger.Trace( "Deleting ManualInterfaceModel with ID {0}.", item.ID );

         manual_interface manualInterfaceEntity = context.manual_interface.Find( item.ID );
         if( manualInterfaceEntity == null )
         {
            return;
         }

         //  In cases where the related sensor_interface wasn't saved to the database yet, it will not be loaded here,
         //  but instead it will be a member of the context.Local list, which is checked when calling context.Find.
         if( manualInterfaceEntity.sensor_interface == null )
         {
            sensor_interface localSensorInterfaceEntity = context.sensor_interface.Find( manualInterfaceEntity.sensor_interface_id );
            // A parent that is already marked for deletion is skipped, so it is not marked deleted
            // a second time.
            if( localSensorInterfaceEntity != null && context.Entry( localSensorInterfaceEntity ).State != EntityState.Deleted )
            {
               manualInterfaceEntity.sensor_interface = localSensorInterfaceEntity;
            }
         }

         //  We need to delete child and related objects manually.
         if( manualInterfaceEntity.sensor_interface != null )
         {
            context.Entry( manualInterfaceEntity.sensor_interface ).State = EntityState.Deleted;
         }
         context.Entry( manualInterfaceEntity ).State = EntityState.Deleted;
      }
        
      #endregion


      #region Private Methods

      /// <summary>
      /// Moves data from the ManualInterfaceModel object to the corresponding Entity Framework manual_interface object.
      /// </summary>
      /// <param name="item">Data object from which to pull all values.</param>
      /// <param name="manualInterfaceEntity">Data object to which all will be set.</param>
      /// <param name="context">Used to get related database entities that are part of the
      /// manual_interface entity.</param>
      private void transferDataToEntities( ManualInterfaceModel item, manual_interface manualInterfaceEntity, callarelEntities context )
      {
         // On edit the parent may not be loaded yet; Find checks tracked entities first and then
         // the database, using the stored foreign key.
         if( manualInterfaceEntity.sensor_interface == null )
         {
            manualInterfaceEntity.sensor_interface = context.sensor_interface.Find( manualInterfaceEntity.sensor_interface_id );
         }
         transferSensorIntModelToSensorIntEntity( item, manualInterfaceEntity.sensor_interface, context );

         manualInterfaceEntity.port_no = item.PortNo;
      }
      #endregion


      #region Private Data

      /// <summary>
      /// Logger to use in this class.
      /// </summary>
      private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

      #endregion
   }
}
