/*
 * Maps e-mail trigger actions between the EmailAction model and Entity Framework rows, together
 * with their attached files. Writes go through transferDataToEntities, which copies the base and
 * e-mail fields, fills in missing SHA-1 hashes and then makes the linked files match the model's
 * Attachments. New files are added or fetched through the file repository and dropped ones are
 * deleted. The overloads without a context each open one, stage the work and save once, while the
 * context overloads leave SaveChanges to the caller. Reads filter by the current ship and reload
 * each attachment through the file repository.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace CALLAREL.TriggerActionRepositories
{
    /// <summary>
    /// Repository for e-mail trigger actions. Each action is stored as an email_action row paired
    /// with its own trigger_action row, and attachments are kept as linked callarel_file rows.
    /// </summary>
    public class EmailActionRepository : TriggerActionRepository<EmailAction, callarelEntities>
    {
        /// <summary>
        /// Used for both writes and reads: it adds and deletes attachment files in the caller's
        /// context and loads them again when models are built.
        /// </summary>
        private ICallarelFileRepository _fileRepository;

        public EmailActionRepository(IAppSettingsRepository appSettingsRepository,
            ICallarelFileRepository fileRepository) : base(appSettingsRepository)
        {
            _fileRepository = fileRepository;
        }

        public override void Add(EmailAction item)
        {
            using (var context = new callarelEntities())
            {
                Add(item, context);
                context.SaveChanges();
            }
        }

        public override void Add(EmailAction item, callarelEntities context)
        {
            _logger.Trace("Adding EmailAction with ID {0}.", item.ID);
            var entity = new email_action();
            entity.trigger_action = new trigger_action();
            // The context is passed on because attachments are added or fetched through the file
            // repository inside the same unit of work as the action rows.
            transferDataToEntities(item, entity, context);
            context.Set<trigger_action>().Add(entity.trigger_action);
            context.Set<email_action>().Add(entity);
        }

        public override void Delete(EmailAction item)
        {
            using (var context = new callarelEntities())
            {
                Delete(item, context);
                context.SaveChanges();
            }
        }

        public override void Delete(EmailAction item, callarelEntities context)
        {
            _logger.Trace("Deleting EmailAction with ID {0}.", item.ID);
            var emailAction = context.email_action.Find(item.ID);
            if (emailAction == null)
                return;
            // The links are copied to a list first, since removing from emailAction.callarel_file
            // while enumerating it would throw.
            var files = emailAction.callarel_file.ToList();
            for (int i = 0; i < files.Count; i++)
            {
                // Each file is unlinked and then deleted through the file repository in the same
                // context, so attachments go with the action instead of staying behind.
                emailAction.callarel_file.Remove(files[i]);
                _fileRepository.Delete(files[i].callarel_file_id, context);
            }
            context.Entry(emailAction.trigger_action).State = EntityState.Deleted;
            context.Entry(emailAction).State = EntityState.Deleted;
        }

        public override void Edit(EmailAction item)
        {
            using (var context = new callarelEntities())
            {
                Edit(item, context);
                context.SaveChanges();
            }
        }

        public override void Edit(EmailAction item, callarelEntities context)
        {
            _logger.Trace("Editing EmailAction with ID {0}.", item.ID);
            var emailAction = context.email_action.Find(item.ID);
            if (emailAction == null)
            {
                _logger.Trace("EmailAction with ID {0} is not in the database.  Adding instead.", item.ID);
                // An unknown ID leads to a full insert, including attachment handling, so Edit
                // works as an upsert.
                Add(item, context);
            }
            else
            {
                transferDataToEntities(item, emailAction, context);
                // Modified marks all scalar columns of both action rows as changed; attachment
                // link changes made by transferDataToEntities are tracked on the collection
                // itself.
                context.Entry(emailAction.trigger_action).State = EntityState.Modified;
                context.Entry(emailAction).State = EntityState.Modified;
            }
        }

        public override IEnumerable<EmailAction> SelectAll()
        {
            using (var context = new callarelEntities())
            {
                // Only actions whose trigger_action belongs to the current ship are returned;
                // SelectById has no ship filter.
                var shipID = _appSettings.GetCurrentShipID();
                var entityList = context.email_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID).ToList();
                var modelList = new List<EmailAction>();
                // Models are built inside the using block because getModelFromEntities reads
                // trigger_action and callarel_file from the tracked entities.
                for (var i = 0; i < entityList.Count(); i++)
                {
                    modelList.Add(getModelFromEntities(entityList[i]));
                }
                return modelList;
            }
        }

        public override EmailAction SelectById(object id)
        {
            using (var context = new callarelEntities())
            {
                // id must be a boxed Guid; any other type makes this cast throw
                // InvalidCastException.
                var entity = context.email_action.Find((Guid)id);
                if (entity == null)
                    return null;
                return getModelFromEntities(entity);
            }
        }

        #region DataTransfer Functions

        private void transferDataToEntities(EmailAction model, email_action entity, callarelEntities context)
        {
            transferBaseModelDataToEntity(model, entity.trigger_action);
            entity.email_subject = model.EmailSubject;
            entity.email_body = model.EmailBody;
            entity.email_to = model.EmailTo;
            entity.email_cc = model.EmailCc;
            entity.email_bcc = model.EmailBcc;

            //Ensure that all attachments have been calculated
            if(model.Attachments != null)
            {
                foreach(var file in model.Attachments)
                {
                    if (string.IsNullOrEmpty(file.Sha1Hash))
                    {
                        // The hash is written onto the caller's own attachment objects, so the
                        // caller sees the computed values afterwards.
                        file.Sha1Hash = ReferenceModel.GetSha1Hash(file.FileData);
                    }
                }
            }

            //Determine what to remove to sync with model data
            List<Guid> existingIds = new List<Guid>();
            // IDs of the files currently linked to this action in the database.
            foreach (callarel_file file in entity.callarel_file)
            {
                existingIds.Add(file.callarel_file_id);
            }
            //Determine what to add to sync with model data
            List<Guid> modelIds = new List<Guid>();
            if (model.Attachments != null)
            {
                foreach (CallarelFileModel file in model.Attachments)
                {
                    modelIds.Add(file.CallarelFileID);
                }
            }

            // Except acts as a set difference: if the linked IDs are {A, B} and the model has {B,
            // C}, toAdd is {C}, toRemove is {A} and B is left alone. When Attachments is null,
            // modelIds is empty and every linked file lands in toRemove.
            var toAdd = modelIds.Except(existingIds).ToList();
            var toRemove = existingIds.Except(modelIds).ToList();

            //Correct the list to that of the model
            foreach (Guid fileID in toAdd)
            {
                // toAdd can only be non-empty when Attachments is non-null, and each of its IDs
                // came from Attachments, so First finds a match.
                CallarelFileModel fileModel = model.Attachments.First(a => a.CallarelFileID == fileID);
                AddOrGetResult result;
                callarel_file entityFile;
                // AddOrGet returns through entityFile the entity to link, and it is attached to
                // the action's collection in the same context.
                result = _fileRepository.AddOrGet(fileModel, out entityFile, context);
                entity.callarel_file.Add(entityFile);
            }

            foreach (Guid fileID in toRemove)
            {
                // fileID came from the linked IDs, so this lookup finds the file; it is unlinked
                // before it is deleted.
                callarel_file entityFile = entity.callarel_file.FirstOrDefault(f => f.callarel_file_id == fileID);
                entity.callarel_file.Remove(entityFile);
                _fileRepository.Delete(entityFile.callarel_file_id, context);
            }
        }

        private EmailAction getModelFromEntities(email_action entity)
        {
            var model = new EmailAction();
            populateBaseModelProperties(model, entity.trigger_action);
            model.EmailTo = entity.email_to;
            model.EmailSubject = entity.email_subject;
            model.EmailBody = entity.email_body;
            model.EmailCc = entity.email_cc;
            model.EmailBcc = entity.email_bcc;

            List<CallarelFileModel> files = new List<CallarelFileModel>();

            foreach (callarel_file file in entity.callarel_file)
            {
                // Each attachment is reloaded by its ID through the file repository, so on read
                // Attachments is an empty list rather than null when no files are linked.
                files.Add(_fileRepository.GetFromConfigStore(file.callarel_file_id, true, false));
            }
            model.Attachments = files;
            return model;
        }

        #endregion
    }
}
