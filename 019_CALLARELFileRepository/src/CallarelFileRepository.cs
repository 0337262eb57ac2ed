/*
 * Stores and reads files whose bytes live in shared file_data rows keyed by SHA-1 hash, while
 * callarel_file rows (configuration store) and config_release_file_archive rows (archive store)
 * hold the ID, the name and links to the content and thumbnail rows. Both AddOrGet overloads go
 * through newOrMatchingFileData, so identical content is written once and can be shared by many
 * file records. Delete relies on FileDataHasOtherReferences so that it removes only content rows
 * that no other record uses. Reads open their own short-lived context, and writes either use a
 * caller's context or create, save and dispose one of their own.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Models = CALLAREL.CFEModel.Models;

namespace CALLAREL.FileRepository
{
    /// <summary>
    /// AddOrGet, Delete, LoadCallarelFileData, CleanupOrphanedFileData and the get methods catch
    /// and log their own exceptions, and they report failure through the value they return (ERROR,
    /// false or null).
    /// </summary>
    public class CallarelFileRepository : ICallarelFileRepository
    {
        
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IAppSettingsRepository _appSettings;
        /// <summary>
        /// Set from the settings repository in the constructor, so this instance does not see a
        /// later change to the ship.
        /// </summary>
        private readonly int _shipID = -1;

        /// <summary>
        /// The settings repository must be non-null, because GetCurrentShipID is called on it here.
        /// </summary>
        public CallarelFileRepository(IAppSettingsRepository appSettings)
        {
            _appSettings = appSettings;
            _shipID = _appSettings.GetCurrentShipID();
        }

        #region Add

        /// <summary>
        /// Adds a file to the configuration store or returns the existing record with the same ID or,
        /// failing that, the same content (whose ID the model then takes).
        /// With an external context, changes stay pending there and the caller saves; otherwise a
        /// private context is created, saved and disposed here.
        /// </summary>
        public AddOrGetResult AddOrGet(CallarelFileModel callarelFile, out callarel_file fileEntity, callarelEntities context = null)
        {
            // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
            var disposeContext = context == null;

            // The third placeholder marks calls that run inside a caller's unit of work.
            _logger.Trace("CallarelFileRepository AddOrGet{2} CallarelFileID: {0}, Sha1Hash: {1} -- Configuration File Store.", callarelFile.CallarelFileID, callarelFile.Sha1Hash, disposeContext ? "" : " (external UoW)");

            try
            {
                // Stays FileIsNew unless a record is found under the same ID or with the same
                // content.
                var result = AddOrGetResult.FileIsNew;
                if (disposeContext) context = new callarelEntities();

                // Find checks the entities this context already tracks before it queries, so it
                // also finds a record added earlier in the caller's unit of work.
                fileEntity = context.callarel_file.Find(callarelFile.CallarelFileID);

                // Finds the content row by hash or adds a new one to the context, and reports
                // whether that content already belongs to a record with another ID. Example:
                // content stored under file A and a call made for file B gives dataMatch true.
                var fileDataEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.FileData, callarelFile.FileSize, callarelFile.Sha1Hash, context, 
                    out var dataMatch);

                // The mismatch is only logged, and the existing record is kept and returned with
                // its old content.
                if (fileEntity != null && fileEntity.file_data_sha1_hash != fileDataEnt.file_data_sha1_hash)
                {
                    // should not happen
                    _logger.Warn($"CALLAREL File found in callarel_file with the same Guid ID but different data! CallarelFileID: {callarelFile.CallarelFileID}, sent hash {callarelFile.Sha1Hash}, hash in db {fileEntity.file_data_sha1_hash}");
                }

                // With no record under this ID, a record holding the same content is the match, and
                // the caller's model takes its ID.
                if (fileEntity == null && dataMatch)
                {
                    // dataMatch can be true only because an archive entry holds the content. In
                    // that case this collection is empty, fileEntity stays null and a new record
                    // is created under the caller's ID.
                    fileEntity = fileDataEnt.callarel_file.FirstOrDefault();
                    if (fileEntity != null)
                        callarelFile.CallarelFileID = fileEntity.callarel_file_id;
                }

                if (fileEntity != null)
                {
                    _logger.Info("Matching file found in callarel_file by CallarelFileID ({0}).", callarelFile.CallarelFileID);
                    result = AddOrGetResult.ExstgFileFound;

                    if(context.Entry(fileEntity).State == EntityState.Detached)
                    {
                        context.Entry(fileEntity).State = EntityState.Modified;
                    }
                    
                    // we didn't have thumbnail data before, but we have it now: update that on this CallarelFile:
                    if(callarelFile.ThumbnailData != null && fileEntity.thumbnail_data_sha1_hash==null)
                    {
                        // A thumbnail link is added only when the record has none, so an existing
                        // thumbnail is never replaced. No hash is passed, so the thumbnail is
                        // looked up by a hash computed from its bytes and an identical row is
                        // reused.
                        var thumbEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.ThumbnailData, callarelFile.ThumbnailSize, null, context,
                            out var thumbMatch);
                        fileEntity.file_data1 = thumbEnt;
                        context.Entry(fileEntity).State = EntityState.Modified;
                    }
                }

                // Reached when neither the ID nor the content matched a configuration record,
                // which includes the case where the content matched only an archive entry.
                if (fileEntity == null)
                {
                    var match = dataMatch ? $" Other CallarelFile(s) found with the same data (hash {callarelFile.Sha1Hash}) and different CallarelFile ID - this is a new Configuration CallarelFile with the same data as another CallarelFile." : "";
                                        
                    _logger.Info($"Adding new Configuration CallarelFile FileID: {callarelFile.CallarelFileID}.{match}");
                    // The new record keeps the caller's ID. Its content row is a shared, existing
                    // row when dataMatch is true.
                    fileEntity = new callarel_file();
                    fileEntity.callarel_file_id = callarelFile.CallarelFileID;
                    fileEntity.file_name = callarelFile.FileName;
                    fileEntity.file_data = fileDataEnt;

                    if(callarelFile.ThumbnailData != null)
                    {
                        var thumbEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.ThumbnailData, callarelFile.ThumbnailSize, null, context,
                            out var thumbMatch);
                        fileEntity.file_data1 = thumbEnt;
                    }

                    context.Set<callarel_file>().Add(fileEntity);
                }

                // Set on the caller's model even when the save is left to the caller, so
                // LoadCallarelFileData later reads from this store.
                callarelFile.FileStore = CallarelFileStore.ConfigurationStore;

                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.SaveChanges();

                _logger.Info($"CallarelFileRepository Configuration Store AddOrGet complete. CallarelFileID: {callarelFile.CallarelFileID}, Sha1Hash: {callarelFile.Sha1Hash}. Result: {result}.");
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including one from SaveChanges, lands here. After finally runs, the
                // method falls through and returns ERROR.
                _logger.Error(ex, "Error in call to CallarelFileRepository AddOrGet CallarelFileID: {0}, Sha1Hash: {1} -- Configuration File Store.", callarelFile.CallarelFileID, callarelFile.Sha1Hash);
            }
            finally
            {
                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.Dispose();
            }

            // The out value is reset, so ERROR always comes with a null entity.
            fileEntity = null;
            return AddOrGetResult.ERROR;
        }

        /// <summary>
        /// Archive counterpart of the overload above. It follows the same steps (look up by ID,
        /// then by content, then create), but against config_release_file_archive, and it marks the
        /// model ArchiveStore.
        /// </summary>
        public AddOrGetResult AddOrGet(CallarelFileModel callarelFile, out config_release_file_archive archiveFileEntity, callarelEntities context = null)
        {
            // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
            var disposeContext = context == null;

            _logger.Trace("CallarelFileRepository AddOrGet{2} CallarelFileID: {0}, Sha1Hash: {1} -- Archive File Store.", callarelFile.CallarelFileID, callarelFile.Sha1Hash, disposeContext ? "" : " (external UoW)");

            try
            {
                var result = AddOrGetResult.FileIsNew;
                if (disposeContext) context = new callarelEntities();

                archiveFileEntity = context.config_release_file_archive.Find(callarelFile.CallarelFileID);

                // The content match counts records in either store, so a configuration record
                // holding the same bytes also sets dataMatch.
                var fileDataEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.FileData, callarelFile.FileSize, callarelFile.Sha1Hash, context,
                    out var dataMatch);

                if (archiveFileEntity != null && archiveFileEntity.archive_file_data_sha1_hash != fileDataEnt.file_data_sha1_hash)
                {
                    // should not happen
                    _logger.Warn($"CALLAREL File found in config_release_file_archive with the same Guid ID but different data! CallarelFileID: {callarelFile.CallarelFileID}, sent hash {callarelFile.Sha1Hash}, hash in db {archiveFileEntity.archive_file_data_sha1_hash}");
                }
                // With no archive entry under this ID, an entry holding the same content is the
                // match, and the caller's model takes its ID.
                if (archiveFileEntity == null && dataMatch)
                {
                    // If the match came only from configuration records, this collection is empty
                    // and a new archive entry is created under the caller's ID.
                    archiveFileEntity = fileDataEnt.config_release_file_archive.FirstOrDefault();
                    if (archiveFileEntity != null)
                        callarelFile.CallarelFileID = archiveFileEntity.archive_file_id;
                }

                if (archiveFileEntity != null)
                {
                    _logger.Info($"Matching file found in config_release_file_archive by CallarelFileID ({callarelFile.CallarelFileID}).");
                    result = AddOrGetResult.ExstgFileFound;
                    
                    // we didn't have thumbnail data before, but we have it now: update that on this CallarelFile:
                    if (callarelFile.ThumbnailData != null && archiveFileEntity.archive_thumbnail_data_sha1_hash == null)
                    {
                        // As in the configuration overload, a thumbnail link is added only when
                        // none exists, and an existing one is left as it is.
                        var thumbEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.ThumbnailData, callarelFile.ThumbnailSize, null, context,
                            out var thumbMatch);
                        archiveFileEntity.file_data1 = thumbEnt;
                        context.Entry(archiveFileEntity).State = EntityState.Modified;
                    }
                }


                if (archiveFileEntity == null)
                {
                    var match = dataMatch ? $" Other CallarelFile(s) found with the same data (hash {callarelFile.Sha1Hash}) and different CallarelFile ID - this is a new Archive CallarelFile with the same data as another CallarelFile." : "";

                    _logger.Info($"Adding new Configuration CallarelFile FileID: {callarelFile.CallarelFileID}.{match}");

                    // The new entry takes the caller's ID and file name. Its content and thumbnail
                    // rows come from newOrMatchingFileData, so they may be rows already shared
                    // with other records.
                    archiveFileEntity = new config_release_file_archive();
                    archiveFileEntity.archive_file_id = callarelFile.CallarelFileID;
                    archiveFileEntity.archive_file_name = callarelFile.FileName;
                    archiveFileEntity.file_data = fileDataEnt;

                    if (callarelFile.ThumbnailData != null)
                    {
                        var thumbEnt = newOrMatchingFileData(callarelFile.CallarelFileID, callarelFile.ThumbnailData, callarelFile.ThumbnailSize, null, context,
                            out var thumbMatch);
                        archiveFileEntity.file_data1 = thumbEnt;
                    }

                    context.Set<config_release_file_archive>().Add(archiveFileEntity);
                }

                // Set before any save, so LoadCallarelFileData later reads this model from the
                // archive store.
                callarelFile.FileStore = CallarelFileStore.ArchiveStore;

                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.SaveChanges();

                _logger.Info($"CallarelFileRepository Archive Store AddOrGet complete. CallarelFileID: {callarelFile.CallarelFileID}, Sha1Hash: {callarelFile.Sha1Hash}. Result: {result}.");
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to CallarelFileRepository AddOrGet CallarelFileID: {0}, Sha1Hash: {1} -- Archive File Store.", callarelFile.CallarelFileID, callarelFile.Sha1Hash);
            }
            finally
            {
                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.Dispose();
            }

            // Same reset as in the configuration overload: ERROR always comes with a null entity.
            archiveFileEntity = null;
            return AddOrGetResult.ERROR;
        }

        #endregion

        #region delete
        /// <summary>
        /// Deletes a configuration record, plus its content and thumbnail rows when nothing else
        /// uses them. Returns true when the record is gone or was never there, and false when
        /// something still references it or an error occurs. With an external context, true only
        /// means the deletes are pending.
        /// </summary>
        public bool Delete(Guid fileID, callarelEntities context = null)
        {
            // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
            var disposeContext = context == null;

            _logger.Trace("Deleting CallarelFile{1} FileID: {0} (if there are no references to it).", fileID, disposeContext ? "" : " (external UoW)");

            try
            {
                if (disposeContext) context = new callarelEntities();

                var fileEnt = context.callarel_file.Find(fileID);

                // A missing ID counts as success, so deleting the same ID again returns true.
                if (fileEnt == null)
                    return true;

                // Every navigation that can point at a callarel_file; a new referencing table must
                // be added here or its files can be deleted from under it.
                if (fileEnt.device_image.Any()
                    || fileEnt.physical_device_calibration.Any()
                    || fileEnt.template.Any()
                    || fileEnt.ship.Any()
                    || fileEnt.ship1.Any()
                    || fileEnt.ship2.Any()
                    || fileEnt.ship3.Any()
                    || fileEnt.ship4.Any()
                    || fileEnt.instrument_mast_photo.Any()
                    || fileEnt.email_action.Any()
                    )
                    return false;

                _logger.Trace("CallarelFile {0} has no references to it and will be deleted.", fileID);

                // Content rows are shared by hash, so this row is deleted only when no other
                // configuration record and no archive entry links to it, whether as content or as
                // thumbnail.
                var fileData = context.file_data.Find(fileEnt.file_data_sha1_hash);

                if(!FileDataHasOtherReferences(fileData, fileEnt, context))
                {
                    context.Entry(fileData).State = EntityState.Deleted;
                }

                // The thumbnail link is optional. With no thumbnail hash there is no second row to
                // check.
                if(fileEnt.thumbnail_data_sha1_hash != null)
                {
                    var thumbData = context.file_data.Find(fileEnt.thumbnail_data_sha1_hash);

                    if (!FileDataHasOtherReferences(thumbData, fileEnt, context))
                    {
                        context.Entry(thumbData).State = EntityState.Deleted;
                    }
                }

                // Marked last. All deletions reach the database together when the context is
                // saved.
                context.Entry(fileEnt).State = EntityState.Deleted;

                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.SaveChanges();

                return true;
            }
            catch (Exception ex)
            {
                // Logged at trace level and reported as false, the same value returned for a file
                // that is still referenced.
                _logger.Trace(ex, "Error deleting CallarelFile FileID: {0}.", fileID);

            }
            finally
            {
                // if a context was passed in, do not Dispose it or SaveChanges on it here. Leave that to the caller.
                if (disposeContext) context.Dispose();
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Fills FileData and FileSize and/or ThumbnailData and ThumbnailSize on an existing model,
        /// reading from the store that its FileStore names. All other fields are left untouched.
        /// </summary>
        public void LoadCallarelFileData(CallarelFileModel fileModel, bool loadFileData, bool loadThumbnailData)
        {
            _logger.Trace("Loading binary file data into CallarelFileModel for file {0}.", fileModel.CallarelFileID);

            CallarelFileModel fileData = null;

            try
            {
                // A FileStore other than these two cases leaves fileData null, so the model is
                // left unchanged.
                switch (fileModel.FileStore)
                {
                    case CallarelFileStore.ConfigurationStore:
                        fileData = getConfigFile(fileModel.CallarelFileID, loadFileData, loadThumbnailData);
                        break;
                    case CallarelFileStore.ArchiveStore:
                        fileData = getArchivedFile(fileModel.CallarelFileID, loadFileData, loadThumbnailData);
                        break;
                }

                // Also reached when the record is not in the named store or the read failed,
                // because the get methods return null in both cases.
                if (fileData == null)
                    return;

                // Only the requested parts are copied, so the model keeps any data it already
                // holds for the other part.
                if (loadFileData)
                {
                    fileModel.FileData = fileData.FileData;
                    fileModel.FileSize = fileData.FileSize;
                }

                if (loadThumbnailData)
                {
                    fileModel.ThumbnailData = fileData.ThumbnailData;
                    fileModel.ThumbnailSize = fileData.ThumbnailSize;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the model keeps whatever was copied before the
                // failure.
                _logger.Trace(ex, "Error loading binary file data into CallarelFileModel for file {0}.", fileModel.CallarelFileID);
            }
        }


        /// <summary>
        /// Looks in the configuration store first and falls back to the archive store. The returned
        /// model's FileStore shows which store answered, and null means neither store holds the ID.
        /// </summary>
        public Models.CallarelFileModel GetFromConfigStore(Guid fileID, bool includeFileData, bool includeThumbnailData)
        {
            _logger.Trace("GetFromConfigStore called for file {0}.", fileID);

            return getConfigFile(fileID, includeFileData, includeThumbnailData) 
                ?? getArchivedFile(fileID, includeFileData, includeThumbnailData);

        }


        /// <summary>
        /// Looks only in the archive store, with no fallback.
        /// </summary>
        public Models.CallarelFileModel GetFromArchiveStore(Guid fileID, bool includeFileData, bool includeThumbnailData)
        {
            _logger.Trace("GetFromArchiveStore called for file {0}.", fileID);

            return getArchivedFile(fileID, includeFileData, includeThumbnailData);
        }

        /// <summary>
        /// Runs clear_orphaned_file_data on a context of its own. Errors are logged and not thrown.
        /// </summary>
        public void CleanupOrphanedFileData()
        {
            try
            {
                using (var context = new callarelEntities())
                {
                    context.clear_orphaned_file_data();
                }
            } catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered cleaning up orphaned file_data records.");
            }
        }

        /// <summary>
        /// True when any archive entry uses the row, or any configuration record other than the
        /// excluded one, through either of the two links on each side. A null row has no
        /// references. Example: a row used only by the file being deleted gives false, so Delete
        /// removes it.
        /// </summary>
        public bool FileDataHasOtherReferences(file_data fileData, callarel_file callarelFileToExclude, callarelEntities context)
        {
            if (fileData == null)
                return false;

            return fileData.config_release_file_archive.Any() ||
                fileData.callarel_file.Any(f => f.callarel_file_id != callarelFileToExclude.callarel_file_id) ||
                fileData.config_release_file_archive1.Any()||
                fileData.callarel_file1.Any(f => f.callarel_file_id != callarelFileToExclude.callarel_file_id);
        }

        /// <summary>
        /// Mirror of the overload above for archive entries: any configuration record counts, and
        /// archive entries count only when their ID differs from the excluded one.
        /// </summary>
        public bool FileDataHasOtherReferences(file_data fileData, config_release_file_archive callarelFileToExclude, callarelEntities context)
        {
            if (fileData == null)
                return false;

            return fileData.callarel_file.Any() ||
                fileData.config_release_file_archive.Any(f => f.archive_file_id != callarelFileToExclude.archive_file_id) ||
                fileData.callarel_file1.Any()||
                fileData.config_release_file_archive1.Any(f => f.archive_file_id != callarelFileToExclude.archive_file_id);
        }

        #region private methods

        /// <summary>
        /// Returns the file_data row for the content's hash, reusing an existing row or adding a
        /// new one to the context. matchingDataDifferentID is true only when an existing row
        /// already belongs to a record or entry whose ID is not ownerFileID.
        /// </summary>
        private file_data newOrMatchingFileData(Guid ownerFileID, byte[] data, int? fileSize, string hash, callarelEntities context, out bool matchingDataDifferentID)
        {

            matchingDataDifferentID = false;

            // A null or empty hash is computed from the data, so thumbnails, which are passed
            // without a hash, are always looked up by their content.
            if (string.IsNullOrEmpty(hash))
            {
                hash = Models.ReferenceModel.GetSha1Hash(data);
            }

            // Find also sees rows added earlier in this context, so the same bytes passed twice in
            // one unit of work give a single row.
            var fileData = context.file_data.Find(hash);

            if (fileData != null)
            {
                // Checks both stores. A row referenced only by ownerFileID itself does not count
                // as a match.
                matchingDataDifferentID = fileData.callarel_file.Any(f=>f.callarel_file_id != ownerFileID)
                    || fileData.config_release_file_archive.Any(f => f.archive_file_id != ownerFileID);
                return fileData;
            }


            // With no existing row and no bytes there is nothing to store, so null is returned.
            if (data == null || data.Length == 0)
                return null;

            // A missing size defaults to the byte count: for example, 2048 bytes with no size
            // gives file_size 2048.
            if (!fileSize.HasValue)
            {
                fileSize = data.Length;
            }

            fileData = new file_data();
            fileData.file_data_sha1_hash = hash;
            fileData.binary_data = data;
            fileData.file_size = fileSize.Value;
            // The row is only added to the context. It reaches the database when the owning
            // AddOrGet saves, or when the caller saves.
            context.Set<file_data>().Add(fileData);

            return fileData;
        }

        /// <summary>
        /// Reads one configuration record into a new model on a context of its own, loading the
        /// content and thumbnail bytes only when asked. Returns null when the ID is absent or an
        /// error occurs.
        /// </summary>
        private Models.CallarelFileModel getConfigFile(Guid fileID, bool includeFileData, bool includeThumbnailData)
        {
            _logger.Trace("getConfigFile called for file {0}.", fileID);

            try
            {
                using (var context = new callarelEntities())
                {
                    var fileEnt = context.callarel_file.Find(fileID);

                    if (fileEnt == null)
                        return null;

                    // Size and hash always come from the content row, so they are filled in even
                    // when the bytes are not requested.
                    var fileDataEnt = context.file_data.Find(fileEnt.file_data_sha1_hash);
                    var thumbDataEnt = context.file_data.Find(fileEnt.thumbnail_data_sha1_hash);

                    // ThumbnailSize is null when the record has no thumbnail row.
                    var fileModel = new CallarelFileModel
                    {
                        CallarelFileID = fileEnt.callarel_file_id,
                        FileName = fileEnt.file_name,
                        FileSize = fileDataEnt.file_size,
                        Sha1Hash = fileDataEnt.file_data_sha1_hash,
                        ThumbnailSize = thumbDataEnt?.file_size,
                        FileStore = CallarelFileStore.ConfigurationStore
                    };


                    // The four combinations of flags decide which byte arrays are set. Example:
                    // includeFileData false and includeThumbnailData true sets only ThumbnailData
                    // and leaves FileData null.
                    if (!includeFileData & !includeThumbnailData)
                        return fileModel;

                    if (!includeFileData & includeThumbnailData)
                    {
                        fileModel.ThumbnailData = thumbDataEnt?.binary_data;
                        return fileModel;
                    }

                    if (includeFileData & !includeThumbnailData)
                    {
                        fileModel.FileData = fileDataEnt.binary_data;
                        return fileModel;
                    }

                    // With both flags set, both arrays are filled, and ThumbnailData stays null
                    // when there is no thumbnail.
                    fileModel.FileData = fileDataEnt.binary_data;
                    fileModel.ThumbnailData = thumbDataEnt?.binary_data;

                    return fileModel;
                }
            }
            catch (Exception ex)
            {
                // Logged at trace level. The method then returns null, the same result as for a
                // missing ID.
                _logger.Trace(ex, "Error in getConfigFile for file {0}.", fileID);
            }

            return null;
        }

        /// <summary>
        /// Same as getConfigFile but reads config_release_file_archive, using the archive_ columns
        /// and marking the model ArchiveStore.
        /// </summary>
        private Models.CallarelFileModel getArchivedFile(Guid fileID, bool includeFileData, bool includeThumbnailData)
        {
            _logger.Trace("getArchivedFile called for file {0}.", fileID);

            try
            {
                using (var context = new callarelEntities())
                {
                    var fileEnt = context.config_release_file_archive.Find(fileID);

                    if (fileEnt == null)
                        return null;

                    var fileDataEnt = context.file_data.Find(fileEnt.archive_file_data_sha1_hash);
                    var thumbDataEnt = context.file_data.Find(fileEnt.archive_thumbnail_data_sha1_hash);

                    var fileModel = new CallarelFileModel
                    {
                        CallarelFileID = fileEnt.archive_file_id,
                        FileName = fileEnt.archive_file_name,
                        FileSize = fileDataEnt.file_size,
                        Sha1Hash = fileDataEnt.file_data_sha1_hash,
                        ThumbnailSize = thumbDataEnt?.file_size,
                        FileStore = CallarelFileStore.ArchiveStore
                    };


                    if (!includeFileData & !includeThumbnailData)
                        return fileModel;

                    if (!includeFileData & includeThumbnailData)
                    {
                        fileModel.ThumbnailData = thumbDataEnt?.binary_data;
                        return fileModel;
                    }

                    if (includeFileData & !includeThumbnailData)
                    {
                        fileModel.FileData = fileDataEnt.binary_data;
                        return fileModel;
                    }

                    fileModel.FileData = fileDataEnt.binary_data;
                    fileModel.ThumbnailData = thumbDataEnt?.binary_data;

                    return fileModel;
                }
            }
            catch (Exception ex)
            {
                _logger.Trace(ex, "Error in getArchivedFile for file {0}.", fileID);
            }

            return null;

        }
        #endregion
    }
 
}
