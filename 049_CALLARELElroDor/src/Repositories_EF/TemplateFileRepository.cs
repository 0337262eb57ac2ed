/*
 * Links stored files to templates. When a template is not yet findable in the context, the link is
 * held in memory until AddDeferredTemplates replays it. Overloads that take a context only stage
 * changes. Overloads without one open their own context and save it at once. Pending links belong
 * to one repository instance, so the same instance must be used for the add, the lookups and the
 * replay.
 */
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public class TemplateFileRepository : ITemplateFileRepository
    {
        private readonly ICallarelFileRepository _fileRepository;
        /// <summary>
        /// Maps each pending file model to the template it should join. Keys use CallarelFileModel
        /// equality, so adding the same model twice makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<CallarelFileModel, Guid> _modelsToAdd;

        public TemplateFileRepository(ICallarelFileRepository fileRepo)
        {
            _fileRepository = fileRepo;
            _modelsToAdd = new Dictionary<CallarelFileModel, Guid>();
        }

        /// <summary>
        /// A null file is returned unchanged. When the template does not exist yet, the link is
        /// deferred and CallarelFileID is not set.
        /// </summary>
        public CallarelFileModel AddTemplateFile(CallarelFileModel file, Guid templateId, callarelEntities context)
        {
            if (file != null)
            {
                callarel_file callarelFileEntity;
                // Find also returns a template that was added to this context but not yet saved,
                // and such a template counts as existing.
                var templateEntity = context.template.Find(templateId);
                if (templateEntity != null)   // Template exists and is in the repository
                {
                    // AddOrGet supplies the file entity, either new or already stored. Linking it
                    // through the template's file collection creates the association, and the
                    // model gets the file's ID.
                    _fileRepository.AddOrGet(file, out callarelFileEntity, context);
                    templateEntity.callarel_file.Add(callarelFileEntity);
                    file.CallarelFileID = callarelFileEntity.callarel_file_id;
                }
                else
                {
                    _modelsToAdd.Add(file, templateId);  // Will be added to entities once the template is added to the repository
                }
            }
            return file;
        }

        public CallarelFileModel AddTemplateFile(CallarelFileModel file, Guid templateId)
        {
            using (var context = new callarelEntities())
            {
                CallarelFileModel fileModel = AddTemplateFile(file, templateId, context);
                context.SaveChanges();
                return fileModel;
            }
        }

        public IEnumerable<CallarelFileModel> GetFilesForTemplate(Guid templateId, bool includeFileData = false, bool includeThumbnailData = false)
        {
            using (var context = new callarelEntities())
            {
                var templateEntity = context.template.FirstOrDefault(x => x.template_id == templateId);
                if (templateEntity != null)
                {
                    // Each linked file is loaded from the config store with the requested data and
                    // thumbnail flags.
                    return templateEntity.callarel_file.Select(x => _fileRepository.GetFromConfigStore(x.callarel_file_id, includeFileData, includeThumbnailData));
                }
            }

            // An unknown template yields an empty sequence, not null.
            return new CallarelFileModel[0];
        }

        /// <summary>
        /// Gets the file data for the provided <paramref name="fileId"/>.
        /// </summary>
        public byte[] GetFileData(Guid fileId)
        {
            // The file data is always requested and the thumbnail never is.
            var fileModel = _fileRepository.GetFromConfigStore(fileId, includeFileData: true, includeThumbnailData: false);
            return fileModel.FileData;
        }

        public void DeleteTemplateFile(Guid fileId, Guid templateId, callarelEntities context)
        {
            var templateEntity = context.template.FirstOrDefault(x => x.template_id == templateId);
            // For a stored template, both the link and the stored file are removed. Otherwise,
            // pending entries with a matching file ID are dropped, whatever template they were
            // queued for.
            if (templateEntity != null)
            {
                var fileToDelete = templateEntity.callarel_file.FirstOrDefault(x => x.callarel_file_id == fileId);
                if (fileToDelete != null)
                {
                    templateEntity.callarel_file.Remove(fileToDelete);
                    _fileRepository.Delete(fileId, context);
                }
            }
            else if (_modelsToAdd.Keys.Any(x => x.CallarelFileID == fileId))
            {
                // ToArray takes a snapshot, so removing keys does not alter the dictionary while
                // it is being enumerated.
                foreach (var modelPair in _modelsToAdd.Where(x => x.Key.CallarelFileID == fileId).ToArray())
                {
                    _modelsToAdd.Remove(modelPair.Key);
                }
            }
        }

        public void DeleteTemplateFile(Guid fileId, Guid templateId)
        {
            using (var context = new callarelEntities())
            {
                DeleteTemplateFile(fileId, templateId, context);
                context.SaveChanges();
            }
        }

        public CallarelFileModel GetFileForTemplate(Guid fileId, Guid templateId, bool includeFileData = false, bool includeThumbnailData = false)
        {
            using (var context = new callarelEntities())
            {
                // When the template exists but the file is not linked to it, the method falls
                // through and returns null.
                var templateEntity = context.template.FirstOrDefault(x => x.template_id == templateId);
                if (templateEntity != null)
                {
                    if (templateEntity.callarel_file.FirstOrDefault(x => x.callarel_file_id == fileId) != null)
                    {
                        return _fileRepository.GetFromConfigStore(fileId, includeFileData, includeThumbnailData);
                    }
                }
                else
                {
                    // A default KeyValuePair has a null Key, which is how no pending match is
                    // detected here.
                    var transientCallarelFileModel = _modelsToAdd.FirstOrDefault(x => x.Key.CallarelFileID == fileId && x.Value == templateId);
                    if (transientCallarelFileModel.Key != null)
                    {
                        return transientCallarelFileModel.Key;
                    }

                    // A file found in the store is queued for this template through
                    // AddTemplateFile. Since the template is missing, the file becomes pending,
                    // and later calls return it from the dictionary.
                    var callarelFileModel = _fileRepository.GetFromConfigStore(fileId, includeFileData, includeThumbnailData);
                    if (callarelFileModel != null)
                    {
                        callarelFileModel = AddTemplateFile(callarelFileModel, templateId, context);
                    }
                    return callarelFileModel;
                }
            }
            return null;
        }

        /// <summary>
        /// Call this after the template has been added to the same context, so that Find succeeds
        /// and each pending file for that template is linked.
        /// </summary>
        public void AddDeferredTemplates(Guid templateId, callarelEntities context)
        {
            foreach (var fileModelToAdd in _modelsToAdd.Where(x => x.Value == templateId))
            {
                AddTemplateFile(fileModelToAdd.Key, fileModelToAdd.Value, context);
            }
        }

    }
}
