using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;


namespace CALLAREL.ElroDor.Repositories_EF
{
   /// <summary>
   /// Repository for DeviceImageModel objects that uses Entity Framework.
   /// </summary>
   internal sealed class DeviceImageRepository : ConfigModelRepository<DeviceImageModel, callarelEntities>
   {
      #region Private Members

      /// <summary>
      /// Repository for retrieving information related to CALLAREL Files.
      /// </summary>
      private readonly ICallarelFileRepository _fileRepository;

      #endregion


      #region Constructors

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="appSettingsRepository">Repository for getting application settings.</param>
      /// <param name="fileRepo">Repository for getting CALLAREL File information.</param>
      public DeviceImageRepository( IAppSettingsRepository appSettingsRepository, ICallarelFileRepository fileRepo )
         : base( appSettingsRepository )
      {
         _fileRepository = fileRepo;
      }

      #endregion


      #region Entity Transfer Methods

      /// <summary>
      /// Gets a list of models for all entities in the database.
      /// </summary>
      /// <returns>List of DeviceImageModels representing all entities in the database.</returns>
      protected override List<DeviceImageModel> GetAggregateCollection()
      {
         List<DeviceImageModel> deviceImageModels = new List<DeviceImageModel>();

         using( callarelEntities context = new callarelEntities() )
         {
            //  Get the ship ID of the satellite we're configuring.
            int shipID = _appSettings.GetCurrentShipID();

            // Only rows for the current ship are loaded, so the cached collection never holds
            // images belonging to another ship.
            List<device_image> deviceImageEntityList = context.device_image.Where( e => e.ship_id == shipID ).ToList();
            foreach( device_image deviceImageEntity in deviceImageEntityList )
            {
               // File bytes and thumbnails are left out here, so models in the cached collection
               // carry file metadata only.
               deviceImageModels.Add( GetModelFromEntities( deviceImageEntity, false, false ) );
            }
         }
         return deviceImageModels;
      }


      /// <summary>
      /// Get the model with the given ID from the database.
      /// </summary>
      /// <param name="id">ID used to pull the model from the database.</param>
      /// <returns>DeviceImageModel from the database that has the given ID.
      /// NULL is returned if no item exists in the database with the given ID.</returns>
      protected override DeviceImageModel GetModelFromEntities(Guid id)
      {
         // The base-class lookup never loads file bytes or thumbnail bytes; callers that need them
         // must use the overload taking the two flags.
         return GetModelFromEntities( id, false, false );
      }

      /// <summary>
      /// Gets the model with the given ID from the database.
      /// </summary>
      /// <param name="id">ID used to pull the model from the database.</param>
      /// <param name="includeFileData">If true, load the bytes of data from the database.</param>
      /// <param name="includeThumbnailData">If true, load the thumbnail bytes of data from the database.</param>
      /// <returns>DeviceImageModel from the database that has the given ID.
      /// NULL is returned if no item exists in the database with the given ID.</returns>
      private DeviceImageModel GetModelFromEntities( Guid id, bool includeFileData, bool includeThumbnailData )
      {
         // A short-lived context is used, so the returned model is detached and nothing stays
         // tracked after the lookup.
         using( callarelEntities context = new callarelEntities() )
         {
            device_image deviceImageEntity = context.device_image.Find( id );
            return deviceImageEntity == null ? null : GetModelFromEntities( deviceImageEntity, includeFileData, includeThumbnailData );
         }
      }


      /// <summary>
      /// Transfers data from the Entity Framework device_image object to an CALLARELEdit DeviceImageModel object.
      /// </summary>
      /// <param name="deviceImageEntity">Data object storing values from the database.</param>
      /// <param name="includeFileData">If true, load the bytes of data from the database.</param>
      /// <param name="includeThumbnailData">If true, load the thumbnail bytes of data from the database.</param>
      /// <returns>DeviceImageModel object populated with data from the given data object.</returns>
      private DeviceImageModel GetModelFromEntities( device_image deviceImageEntity, bool includeFileData, bool includeThumbnailData )
      {
         // A null entity gives a null model rather than an exception, matching the "not found"
         // result of the ID lookup.
         if( deviceImageEntity == null )
         {
            return null;
         }
         DeviceImageModel deviceImageModel = new DeviceImageModel()
         {
            ID = deviceImageEntity.device_image_id,
            ShipID = deviceImageEntity.ship_id,
            Description = deviceImageEntity.description,
            Comment = deviceImageEntity.comment,
            Keywords = deviceImageEntity.keywords,
            DisplayName = deviceImageEntity.display_name,
            DisplayOrder = deviceImageEntity.display_order,
            File = _fileRepository.GetFromConfigStore( deviceImageEntity.callarel_file_id, includeFileData, includeThumbnailData ),
         };

         return deviceImageModel;
      }

      #endregion


      #region Data Retrieval Methods

      /// <summary>
      /// Gets all device images from the database.
      /// </summary>
      /// <param name="includeFileData">If true, load the bytes of data from the database.</param>
      /// <param name="includeThumbnailData">If true, load the thumbnail bytes of data from the database.</param>
      /// <returns>List of DeviceImageModels representing all device images in the database.</returns>
      public IQueryable<DeviceImageModel> SelectAll( bool includeFileData, bool includeThumbnailData )
      {
         using( callarelEntities context = new callarelEntities() )
         {
            List<DeviceImageModel> deviceImageModels = new List<DeviceImageModel>();

            int shipID = _appSettings.GetCurrentShipID();

            // The related physical device is loaded eagerly in the same query, although the model
            // built from it does not copy that device.
            List<device_image> deviceImageEntityList = context.device_image.Include( i => i.physical_device )
                                                               .Where( di => di.ship_id == shipID ).ToList();
            foreach( device_image deviceImageEntity in deviceImageEntityList )
            {
               deviceImageModels.Add( GetModelFromEntities( deviceImageEntity, includeFileData, includeThumbnailData ) );
            }

            // The list is built in full before the context is disposed, so the returned queryable
            // runs in memory and never reaches back to the database.
            return deviceImageModels.AsQueryable();
         }
      }


      /// <summary>
      /// Gets the device image with the given ID.
      /// </summary>
      /// <param name="id">ID of the image to load.</param>
      /// <param name="includeFileData">If true, load the bytes of data from the database.</param>
      /// <param name="includeThumbnailData">If true, load the thumbnail bytes of data from the database.</param>
      /// <returns>DeviceImageModel with the corresponding ID.  NULL is returned if the ID is not found in the database.</returns>
      public DeviceImageModel SelectById( Guid id, bool includeFileData, bool includeThumbnailData )
      {
         // When the cached collection is empty the database is queried with the requested flags.
         // Otherwise the cached model is used only when no file or thumbnail bytes are requested.
         if( !_aggregateCollection.Any() )
         {
            return GetModelFromEntities( id, includeFileData, includeThumbnailData );
         }
         // When the ID is not in the cached collection, the database is queried instead.
         DeviceImageModel cachedModel = _aggregateCollection.Find( m => m.ID == id );
         return cachedModel != null && !includeFileData && !includeThumbnailData
            ? cachedModel
            : GetModelFromEntities( id, includeFileData, includeThumbnailData );
      }

      #endregion


      #region Data Modification Methods

      /// <summary>
      /// Adds a new DeviceImageModel to the database.
      /// </summary>
      /// <param name="item">New DeviceImageModel object to add to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Add( DeviceImageModel item, callarelEntities context )
      {
         _logger.Trace( "Adding DeviceImageModel with ID {0}.", item.ID );

         device_image deviceImageEntity = new device_image();
         // Fields are copied before the entity is added to the context; the file entity is
         // resolved through the same context, so both are saved together.
         transferDataToEntities( item, deviceImageEntity, context );
         context.device_image.Add( deviceImageEntity );
      }


      /// <summary>
      /// Edits the entity in the database corresponding to the given device image model object.
      /// </summary>
      /// <param name="item">Updated DeviceImageModel object from which changes will be applied 
      /// to the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Edit( DeviceImageModel item, callarelEntities context )
      {
         _logger.Trace( "Editing DeviceImageModel with ID {0}.", item.ID );

         // Find checks entities already tracked by this context first, so an item added earlier in
         // the same unit of work is found here and is not added twice.
         device_image deviceImageEntity = context.device_image.Find( item.ID );
         if( deviceImageEntity == null )
         {
            _logger.Trace( "DeviceImageModel with ID {0} is not in the database.  Adding instead.", item.ID );
            // Edit acts as an upsert: a missing row is inserted, never reported as an error.
            Add( item, context );
            return;
         }

         transferDataToEntities( item, deviceImageEntity, context );
         // The entity is marked as modified as a whole, so every mapped column is written on save,
         // not only the columns that changed.
         context.Entry( deviceImageEntity ).State = EntityState.Modified;
      }


      /// <summary>
      /// Deletes the entity in the database corresponding to the given device image model object.
      /// </summary>
      /// <param name="item">Device image model containing unique ID used for lookup in the database.</param>
      /// <param name="context">Database context from which to load entities.</param>
      public override void Delete( DeviceImageModel item, callarelEntities context )
      {
         _logger.Trace( "Deleting DeviceImageModel with ID {0}.", item.ID );

         device_image deviceImageEntity = context.device_image.Find( item.ID );
         if( deviceImageEntity == null )
         {
            // Deleting an ID that does not exist does nothing.
            return;
         }

         // The image row is marked for deletion before its file is removed, so both are deleted in
         // the same save.
         context.Entry( deviceImageEntity ).State = EntityState.Deleted;

         //  For controlled subfiles, we need to explicitly delete them from the database
         //  because those foreign key constraints are not marked to auto-delete in the DB.
         _fileRepository.Delete( deviceImageEntity.callarel_file_id, context );
      }
        
      #endregion


      #region Private Methods

      /// <summary>
      /// Moves data from the DeviceImageModel object to the corresponding Entity Framework device_image object.
      /// </summary>
      /// <param name="item">Data object from which to pull all values.</param>
      /// <param name="deviceImageEntity">Data object to which all will be set.</param>
      /// <param name="context">Used to get related database entities that are part of the
      /// device_image object </param>
      private void transferDataToEntities( DeviceImageModel item, device_image deviceImageEntity, callarelEntities context )
      {
         deviceImageEntity.device_image_id = item.ID;
         deviceImageEntity.ship_id = item.ShipID;
         deviceImageEntity.display_name = item.DisplayName;
         deviceImageEntity.display_order = item.DisplayOrder;
         deviceImageEntity.description = item.Description;
         deviceImageEntity.comment = item.Comment;
         deviceImageEntity.keywords = item.Keywords;

         // Only the first AssociatedWith link to a physical device is used. With no such link the
         // existing physical_device_id is left unchanged rather than cleared.
         RelationshipModel physDevRelationship = item.Relationships.FirstOrDefault( r => r.Type == RelationshipType.OwnedBy &&
                                                                                         r.RelatedConfigModel is PhysicalDeviceModel );
         if( physDevRelationship != null )
         {
            deviceImageEntity.physical_device_id = physDevRelationship.RelatedConfigModel.ID;
         }

         //  callarel_file table
         _fileRepository.AddOrGet( item.File, out callarel_file callarelFileEntity, context );
         // The old file ID is read before the navigation property is replaced, because afterwards
         // it would point at the new file.
         Guid? oldCallarelFileId = deviceImageEntity.callarel_file?.callarel_file_id;
         deviceImageEntity.callarel_file = callarelFileEntity;

         //  For controlled subfiles, we need to explicitly delete them from the database
         //  because those foreign key constraints are not marked to auto-delete in the DB.
         if( oldCallarelFileId.HasValue && item.File.CallarelFileID != oldCallarelFileId.Value )
         {
            _fileRepository.Delete( oldCallarelFileId.Value, context );
         }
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
