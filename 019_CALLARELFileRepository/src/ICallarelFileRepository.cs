/*
 * Declares the file repository's operations: adding or finding files in the configuration or
 * archive store, deleting, reading with optional loading of bytes, and checking or clearing unused
 * content rows.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using System;

namespace CALLAREL.FileRepository
{
    public interface ICallarelFileRepository
    {
        /// <summary>
        /// The type of the out parameter chooses which store an AddOrGet call writes to.
        /// </summary>
        AddOrGetResult AddOrGet(CallarelFileModel callarelFile, out config_release_file_archive archiveFileEntity, callarelEntities context = null);
        AddOrGetResult AddOrGet(CallarelFileModel callarelFile, out callarel_file fileEntity, callarelEntities context = null);
        bool Delete(Guid fileID, callarelEntities context = null);
        CallarelFileModel GetFromArchiveStore(Guid fileID, bool includeFileData, bool includeThumbnailData);
        CallarelFileModel GetFromConfigStore(Guid fileID, bool includeFileData, bool includeThumbnailData);
        void LoadCallarelFileData(CallarelFileModel fileModel, bool loadFileData, bool loadThumbnailData);
        void CleanupOrphanedFileData();
        bool FileDataHasOtherReferences(file_data fileData, callarel_file callarelFileToExclude, callarelEntities context);
        bool FileDataHasOtherReferences(file_data fileData, config_release_file_archive callarelFileToExclude, callarelEntities context);
    }
}
