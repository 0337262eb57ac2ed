using System;
using System.Collections.Generic;
using CALLAREL.CFEModel.Models;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.ElroDor.Interfaces
{
    /// <summary>
    /// Interface for the ConfigModel template file repository for adding, getting and deleting
    /// template specific resource supporting files.
    /// </summary>
    public interface ITemplateFileRepository
    {
        /// <summary>
        /// Add the resource support file to the given config model template.
        /// </summary>
        /// <param name="file">file model to add (if the file already exists, a duplicate will NOT be added)</param>
        /// <param name="templateId">parent template ID</param>
        /// <param name="context">use this db context if specified - otherwise create a new one internally</param>
        /// <returns>resource support file model (including the ref files.file_id, but not the file or thumbnail data arrays</returns>
        CallarelFileModel AddTemplateFile(CallarelFileModel file, Guid templateId, callarelEntities context);
        /// <summary>
        /// Overload that creates its own context internally instead of joining the caller's.
        /// </summary>
        CallarelFileModel AddTemplateFile(CallarelFileModel file, Guid templateId);

        /// <summary>
        /// File and thumbnail bytes are left out by default so listings stay small; ask for them
        /// only when needed.
        /// </summary>
        IEnumerable<CallarelFileModel> GetFilesForTemplate(Guid templateId, bool includeFileData = false, bool includeThumbnailData = false);

        /// <summary>
        /// Get the given file ID as a fully complete file model.
        /// </summary>
        /// <param name="fileId">unique file ID to get</param>
        /// <param name="templateId">unique template ID</param>
        /// <param name="includeFileData">true to include actual file data</param>
        /// <param name="includeThumbnailData">true to include actual thumbnail data for graphic types</param>
        /// <returns></returns>
        CallarelFileModel GetFileForTemplate(Guid fileId, Guid templateId, bool includeFileData = false, bool includeThumbnailData = false);

        /// <summary>
        /// Get the file data associated with the given file ID.
        /// </summary>
        /// <param name="fileId">file ID</param>
        /// <returns>file data</returns>
        byte[] GetFileData(Guid fileId);

        /// <summary>
        /// Delete the given ID and remove it from the config model template.
        /// </summary>
        /// <param name="fileId">file ID to delete</param>
        /// <param name="templateId">config model template ID</param>
        /// <param name="context">use this db context if specified - otherwise create a new one internally</param>
        void DeleteTemplateFile(Guid fileId, Guid templateId, callarelEntities context);
        /// <summary>
        /// Overload that creates its own context; use the context overload to keep the delete in
        /// the caller's transaction.
        /// </summary>
        void DeleteTemplateFile(Guid fileId, Guid templateId);
    }
}
