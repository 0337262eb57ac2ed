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
   /// Repository for FixedMessageDefModel objects that uses Entity Framework.
   /// </summary>
   internal sealed class FixedMessageDefRepository : ConfigModelRepository<FixedMessageDefModel, callarelEntities>
   {
      #region Constructors

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="appSettingsRepository">Repository for getting application settings.</param>
      public FixedMessageDefRepository( IAppSettingsRepository appSettingsRepository )
         : base( appSettingsRepository )
      {

      }

      #endregion


      #region Entity Transfer Methods

      /// <summary>
      /// Gets a list of models for all entities in the database.
      /// </summary>
      /// <returns>List of FixedMessageDefModels representing all entities in the database.</returns>
      protected override List<FixedMessageDefModel> GetAggregateCollection()
      {
         List<FixedMessageDefModel> fixedMessageDefModels = new List<FixedMessageDefModel>();

         using( callarelEntities context = new callarelEntities() )
         {
            //  Get the ship ID of the satellite we're configuring.
            int shipID = _appSettings.GetCurrentShipID();

            //  Get the message definitions where the message type is fixed.
            List<message_definition> fixedMessageDefEntityList = context.message_definition
                                                                        .Where( e => e.ship_id == shipID &&
                                                                                     e.message_type.message_type_name == "Fixed" )
                                                                        .ToList();
            foreach( message_definition fixedMessageDefEntity in fixedMessageDefEntityList )
            {
               fixedMessageDefModels.Add( GetModelFromEntities( fixedMessageDefEntity ) );
            }
         }
         return fixedMessageDefModels;
      }


      /// <summary>
      /// Get the model with the given ID from the database.
      /// </summary>
      /// <param name="id">ID used to pull the model from the database.</param>
      /// <returns>FixedMessageDefModel from the database that has the given ID.
      /// NULL is returned if no item exists in the database with the given ID.</returns>
      protected override FixedMessageDefModel GetModelFromEntities( Guid id )
      {
         using( callarelEntities context = new callarelEntities() )
         {
            message_definition fixedMessageDefEntity = context.message_definition.Find( id );
            return fixedMessageDefEntity == null ? null : GetModelFromEntities( fixedMessageDefEntity );
         }
      }

        
      /// <summary>
      /// Transfers data from the Entity Framework message_definition object to an CALLARELEdit FixedMessageDefModel object.
      /// </summary>
      /// <param name="messageDefinitionEntity">Data object storing values from the database.</param>
      /// <returns>FixedMessageDefModel object populated with data from the given data object.</returns>
      private FixedMessageDefModel GetModelFromEntities( message_definition messageDefinitionEntity )
      {
         FixedMessageDefModel fixedMessageDefModel = new FixedMessageDefModel();
         populateConfigModelProperties( fixedMessageDefModel, messageDefinitionEntity );
         populateMessageDefinitionModelProperties( fixedMessageDefModel, messageDefinitionEntity );
         // A null record_size leaves the model's RecordSize at its default value.
         if( messageDefinitionEntity.record_size.HasValue )
         {
            fixedMessageDefModel.RecordSize = messageDefinitionEntity.record_size.Value;
         }
         return fixedMessageDefModel;
      }
      #endregion


      #region Data Modification Methods

      /// <summary>
      /// Adds a new FixedMessageDefModel to the database.
      /// </summary>
      /// <param name="item">New FixedMessageDefModel object to add to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Add( FixedMessageDefModel item, callarelEntities context )
      {
         _logger.Trace( "Adding FixedMessageDefModel with ID {0}.", item.ID );

         message_definition messageDefinitionEntity = new message_definition();
         transferDataToEntities( item, messageDefinitionEntity, context );
         // Only the message_definition row is added; no separate child row exists for fixed
         // messages.
         context.message_definition.Add(messageDefinitionEntity );
      }


      /// <summary>
      /// Edits the entity in the database corresponding to the given fixed message definition model object.
      /// </summary>
      /// <param name="item">Updated FixedMessageDefModel object from which changes will be applied 
      /// to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Edit( FixedMessageDefModel item, callarelEntities context )
      {
         _logger.Trace( "Editing FixedMessageDefModel with ID {0}.", item.ID );

         message_definition messageDefinitionEntity = context.message_definition.Find( item.ID );
         if( messageDefinitionEntity == null )
         {
            _logger.Trace( "FixedMessageDefModel with ID {0} is not in the database.  Adding instead.", item.ID );
            Add( item, context );
            return;
         }

         transferDataToEntities( item, messageDefinitionEntity, context );
         // The whole row is marked as modified, so every mapped column is written on save.
         context.Entry( messageDefinitionEntity ).State = EntityState.Modified;
      }


      /// <summary>
      /// Deletes the entity in the database corresponding to the given fixed message definition model object.
      /// </summary>
      /// <param name="item">Fixed message model containing unique ID used for lookup in the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Delete( FixedMessageDefModel item, callarelEntities context )
      {
         _logger.Trace( "Deleting FixedMessageDefModel with ID {0}.", item.ID );

         message_definition messageDefinitionEntity = context.message_definition.Find( item.ID );
         if( messageDefinitionEntity == null )
         {
            return;
         }

         //  Remove all the child ascii_character1 objects so we don't delete them.
         messageDefinitionEntity.ascii_character1.Clear();
         context.Entry( messageDefinitionEntity ).State = EntityState.Deleted;
      }
        
      #endregion


      #region Private Methods

      /// <summary>
      /// Moves data from the FixedMessageDefModel object to the corresponding Entity Framework message_definition object.
      /// </summary>
      /// <param name="item">Data object from which to pull all values.</param>
      /// <param name="messageDefinitionEntity">Data object to which all will be set.</param>
      /// <param name="context">Used to get related database entities that are part of the
      /// message_definition object </param>
      private void transferDataToEntities( FixedMessageDefModel item, message_definition messageDefinitionEntity, callarelEntities context )
      {
         transferMessageDefModelToMessageDefEntity( item, messageDefinitionEntity, context );
         messageDefinitionEntity.record_size = item.RecordSize;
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
