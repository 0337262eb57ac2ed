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
   /// Repository for FixedDataFieldDefModel objects that uses Entity Framework.
   /// </summary>
   internal sealed class FixedDataFieldDefRepository : ConfigModelRepository<FixedDataFieldDefModel, callarelEntities>
   {
      #region Constructors

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="appSettingsRepository">Repository for getting application settings.</param>
      public FixedDataFieldDefRepository( IAppSettingsRepository appSettingsRepository )
         : base( appSettingsRepository )
      {

      }

      #endregion


      #region Entity Transfer Methods

      /// <summary>
      /// Gets a list of models for all entities in the database.
      /// </summary>
      /// <returns>List of FixedDataFieldDefModels representing all entities in the database.</returns>
      protected override List<FixedDataFieldDefModel> GetAggregateCollection()
      {
         List<FixedDataFieldDefModel> fixedDataFieldDefModels = new List<FixedDataFieldDefModel>();

         using( callarelEntities context = new callarelEntities() )
         {
            //  Get the ship ID of the satellite we're configuring.
            int shipID = _appSettings.GetCurrentShipID();

            // Fixed field definitions have no ship column of their own, so the
            // data_field_definition parent is loaded with Include and used to filter by ship.
            List<fixed_data_field_def> fixedDataFieldDefEntityList = context.fixed_data_field_def
                                                                             .Include( e => e.data_field_definition )
                                                                             .Where( e => e.data_field_definition.ship_id == shipID ).ToList();
            foreach( fixed_data_field_def fixedDataFieldDefEntity in fixedDataFieldDefEntityList )
            {
               // Each field's shared properties come from its data_field_definition parent, which
               // Include has already loaded.
               fixedDataFieldDefModels.Add( GetModelFromEntities( fixedDataFieldDefEntity ) );
            }
         }
         return fixedDataFieldDefModels;
      }


      /// <summary>
      /// Gets the model with the given ID from the database.
      /// </summary>
      /// <param name="id">ID used to pull the model from the database.</param>
      /// <returns>FixedDataFieldDefModel from the database that has the given ID.
      /// NULL is returned if no item exists in the database with the given ID.</returns>
      protected override FixedDataFieldDefModel GetModelFromEntities( Guid id )
      {
         using( callarelEntities context = new callarelEntities() )
         {
            fixed_data_field_def fixedDataFieldDefEntity = context.fixed_data_field_def.Find( id );
            return fixedDataFieldDefEntity == null ? null : GetModelFromEntities( fixedDataFieldDefEntity );
         }
      }
        
      /// <summary>
      /// Transfers data from the Entity Framework fixed_data_field_def object to an CALLARELEdit FixedDataFieldDefModel object.
      /// </summary>
      /// <param name="fixedDataFieldDefEntity">Data object storing values from the database.</param>
      /// <returns>FixedDataFieldDefModel object populated with data from the given data object.</returns>
      private FixedDataFieldDefModel GetModelFromEntities( fixed_data_field_def fixedDataFieldDefEntity )
      {
         FixedDataFieldDefModel fixedDataFieldDefModel = new FixedDataFieldDefModel();
         // Both common blocks are read from the parent data_field_definition, not from the
         // fixed-field row; only the character positions are stored on the fixed-field row.
         populateConfigModelProperties( fixedDataFieldDefModel, fixedDataFieldDefEntity.data_field_definition );
         populateDataFieldDefModelProperties( fixedDataFieldDefModel, fixedDataFieldDefEntity.data_field_definition );
         fixedDataFieldDefModel.StartCharPosition = fixedDataFieldDefEntity.start_char_position;
         fixedDataFieldDefModel.EndCharPosition = fixedDataFieldDefEntity.end_char_position;
         return fixedDataFieldDefModel;
      }
      #endregion


      #region Data Modification Methods

      /// <summary>
      /// Adds a new FixedDataFieldDefModel to the database.
      /// </summary>
      /// <param name="item">New FixedDataFieldDefModel object to add to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Add( FixedDataFieldDefModel item, callarelEntities context )
      {
         _logger.Trace( "Adding FixedDataFieldDefModel with ID {0}.", item.ID );

         fixed_data_field_def fixedDataFieldDefEntity = new fixed_data_field_def();
         // A new parent definition is created first so that the transfer step has an object to
         // fill and does not look one up by an unset ID.
         fixedDataFieldDefEntity.data_field_definition = new data_field_definition();
         transferDataToEntities( item, fixedDataFieldDefEntity, context );
         // Both the parent and the child are added to the context so that they are inserted in the
         // same save.
         context.data_field_definition.Add( fixedDataFieldDefEntity.data_field_definition );
         context.fixed_data_field_def.Add( fixedDataFieldDefEntity );
      }


      /// <summary>
      /// Edits the entity in the database corresponding to the given fixed data field definition model object.
      /// </summary>
      /// <param name="item">Updated FixedDataFieldDefModel object from which changes will be applied 
      /// to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Edit( FixedDataFieldDefModel item, callarelEntities context )
      {
         _logger.Trace( "Editing FixedDataFieldDefModel with ID {0}.", item.ID );

         fixed_data_field_def fixedDataFieldDefEntity = context.fixed_data_field_def.Find( item.ID );
         if( fixedDataFieldDefEntity == null )
         {
            _logger.Trace( "FixedDataFieldDefModel with ID {0} is not in the database.  Adding instead.", item.ID );
            Add( item, context );
            return;
         }

         transferDataToEntities( item, fixedDataFieldDefEntity, context );
         // Both rows are marked as modified, because the edited values are split between the
         // parent table and the child table. Rows still waiting to be inserted stay as added.
         if( context.Entry( fixedDataFieldDefEntity.data_field_definition ).State != EntityState.Added )
         {
            context.Entry( fixedDataFieldDefEntity.data_field_definition ).State = EntityState.Modified;
         }
         if( context.Entry( fixedDataFieldDefEntity ).State != EntityState.Added )
         {
            context.Entry( fixedDataFieldDefEntity ).State = EntityState.Modified;
         }
      }


      /// <summary>
      /// Deletes the entity in the database corresponding to the given fixed data field definition model object.
      /// </summary>
      /// <param name="item">Fixed data message model containing unique ID used for lookup in the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Delete( FixedDataFieldDefModel item, callarelEntities context )
      {
         _logger.Trace( "Deleting FixedDataFieldDefModel with ID {0}.", item.ID );

         fixed_data_field_def fixedDataFieldDefEntity = context.fixed_data_field_def.Find( item.ID );
         if( fixedDataFieldDefEntity == null )
         {
            return;
         }

         //  In cases where the related data_field_definition wasn't saved to the database yet, it will not be loaded here,
         //  but instead it will be a member of the context.Local list, which is checked when calling context.Find.
         if( fixedDataFieldDefEntity.data_field_definition == null )
         {
            data_field_definition localDataFieldDefEntity = context.data_field_definition.Find( fixedDataFieldDefEntity.data_field_def_id );
            // A parent that is already marked for deletion in this context is not attached again,
            // so it is not marked deleted a second time.
            if( localDataFieldDefEntity != null && context.Entry( localDataFieldDefEntity ).State != EntityState.Deleted )
            {
               fixedDataFieldDefEntity.data_field_definition = localDataFieldDefEntity;
            }
         }

         //  We need to delete child and related objects manually.
         if( fixedDataFieldDefEntity.data_field_definition != null )
         {
            context.Entry( fixedDataFieldDefEntity.data_field_definition ).State = EntityState.Deleted;
         }

         context.Entry( fixedDataFieldDefEntity ).State = EntityState.Deleted;
      }
        
      #endregion


      #region Private Methods

      /// <summary>
      /// Moves data from the FixedDataFieldDefModel object to the corresponding Entity Framework fixed_data_field_def object.
      /// </summary>
      /// <param name="item">Data object from which to pull all values.</param>
      /// <param name="fixedDataFieldDefEntity">Data object to which all will be set.</param>
      /// <param name="context">Used to get related database entities that are part of the
      /// fixed_data_field_def entity.</param>
      private void transferDataToEntities( FixedDataFieldDefModel item, fixed_data_field_def fixedDataFieldDefEntity,
                                           callarelEntities context )
      {
         // On edit the parent may not be loaded yet; Find fetches it from the context or from the
         // database by the stored foreign key.
         if( fixedDataFieldDefEntity.data_field_definition == null )
         {
            fixedDataFieldDefEntity.data_field_definition = context.data_field_definition.Find( fixedDataFieldDefEntity.data_field_def_id );
         }
         transferDataFieldDefModelToDataFieldDefEntity( item, fixedDataFieldDefEntity.data_field_definition, context );

         RelationshipModel relWithMsgDef = item.Relationships.FirstOrDefault( r => r.Type == RelationshipType.OwnedBy &&
                                                                                         r.RelatedConfigModel is MessageDefinitionModel );
         // Only the first AssociatedWith link to a message definition is used. With no such link
         // the existing message_definition_id is left unchanged.
         if( relWithMsgDef != null )
         {
            fixedDataFieldDefEntity.data_field_definition.message_definition_id = relWithMsgDef.RelatedConfigModel.ID;
         }

         // The start and end positions are copied as they are; the order of the two values and
         // their range are not checked here.
         fixedDataFieldDefEntity.start_char_position = item.StartCharPosition;
         fixedDataFieldDefEntity.end_char_position = item.EndCharPosition;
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
