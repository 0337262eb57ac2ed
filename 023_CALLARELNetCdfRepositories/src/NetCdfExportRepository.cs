/*
 * Reads and writes netcdf_export_queue rows with Entity Framework, treating a row with a parent id
 * as a child of the row it points to. Each data method without a context parameter opens a
 * short-lived callarelEntities and materializes its result before disposing it. Status writes go
 * through AddOrUpdate, which saves and then reloads the row, while SetOutputFile relies on change
 * tracking of a found row. The config property finds the service's exe.config from an application
 * setting and opens it again on every read.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Exceptions;
using CALLAREL.NetCdf.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;

namespace CALLAREL.NetCdf.Repositories
{
    public class NetCdfExportRepository : INetCdfExportRepository
    {
        private readonly IAppSettingsRepository _appSettingsRepository;
        /// <summary>
        /// Matched against netcdf_export_status_id; EF translates Contains on this list into an SQL
        /// IN clause.
        /// </summary>
        private readonly List<int> _readyAndPendingExportStatusIDs = new List<int>() { 1, 2, 5 };
        /// <summary>
        /// Shared by GetAllCompletedUserItemParents and GetParentExportsPriorTo, so changing it
        /// affects both the listing and the purge selection.
        /// </summary>
        private readonly List<int> _completedExportStatusIDs = new List<int>() { 3, 4, 6 };
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The settings repository is only consulted by NetCdfSvcConfig.
        /// </summary>
        public NetCdfExportRepository(IAppSettingsRepository appSettingsRepo)
        {
            _appSettingsRepository = appSettingsRepo;
        }

        /// <summary>
        /// Opens the service's own exe.config under the DefaultCALLARELFolder setting, so other
        /// processes can read its settings.
        /// </summary>
        public Configuration NetCdfSvcConfig
        {
            get
            {
                string defaultCALLARELFolder = _appSettingsRepository.GetApplicationSetting("DefaultCALLARELFolder");

                // A null or empty folder is logged before it is thrown, so the failure shows up in
                // the log even if a caller swallows the exception.
                if (String.IsNullOrEmpty(defaultCALLARELFolder))
                {
                    MissingApplicationSettingException ex = new MissingApplicationSettingException(AppSettingsRepository.DEFAULT_CALLAREL_FOLDER_MISSING_MSG);
                    _logger.Error(ex, AppSettingsRepository.DEFAULT_CALLAREL_FOLDER_MISSING_MSG);
                    throw ex;
                }

                // GetFullPath normalises the combined path, so the path in the error message below
                // is absolute.
                string configPath = Path.GetFullPath(Path.Combine(defaultCALLARELFolder, @"Services\NetCdf\CALLAREL.NetCdf.Service.exe.config"));

                if (!File.Exists(configPath))
                {
                    throw new FileNotFoundException($"Could not locate CALLAREL.NetCdf.Service.exe.config on this machine. Expected location is {configPath}");
                }
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };

                // ConfigurationUserLevel.None opens only the mapped exe.config, without user-level
                // overrides.
                return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            }
        }


        #region basic crud

        public netcdf_export_queue AddOrUpdate(netcdf_export_queue model)
        {
            using (var context = new callarelEntities())
            {
                return AddOrUpdate(model, context);
            }
        }

        /// <summary>
        /// An id of 0 means a new row and is inserted; any other id is treated as an existing row.
        /// </summary>
        public netcdf_export_queue AddOrUpdate(netcdf_export_queue model, callarelEntities context)
        {
            if (model.netcdf_export_queue_id.Equals(0))
            {
                context.Entry(model).State = EntityState.Added;
            }
            else
            {
                // Modified marks every property as changed, so the whole row is written and the
                // model must carry all its values, not just the changed ones.
                context.Entry(model).State = EntityState.Modified;
            }

            context.SaveChanges();
            // Reload re-reads the row, so values set by the database, such as the new key after an
            // insert, appear on the same instance that is returned.
            context.Entry(model).Reload();
            return model;
        }


        public IEnumerable<netcdf_export_queue> AddOrUpdateAll(IEnumerable<netcdf_export_queue> models)
        {
            using (var context = new callarelEntities())
            {
                // ToList runs every save before the context is disposed; a lazy Select would run
                // after disposal. Each item is saved separately, so a failure partway leaves the
                // earlier items saved.
                return models.Select(m => AddOrUpdate(m, context)).ToList();
            }
        }
        #endregion


        #region exports

        public void SetStatus(netcdf_export_queue model, NetCdfExportStatus status)
        {
            SetStatus(model.netcdf_export_queue_id, status);
        }

        public void SetStatus(int id, NetCdfExportStatus status)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow
                // An id with no row leaves export null, and the next line then throws.
                netcdf_export_queue export = context.netcdf_export_queue.Find(id);

                export.netcdf_export_status_id = (int)status;
                // Reusing this context saves the tracked row and reloads it in the same unit of
                // work.
                AddOrUpdate(export, context);
            }
        }


        public IEnumerable<netcdf_export_queue> GetAllReadyAndProcessingUserItems()
        {
            using (var context = new callarelEntities())
            {
                // Filters on status and the User export type only; parent and child rows both
                // qualify.
                return context.netcdf_export_queue.Where(x => _readyAndPendingExportStatusIDs.Contains(x.netcdf_export_status_id) && x.netcdf_export_type_id == (int)NetCdfExportType.User).ToList();
            }
        }

        public IEnumerable<netcdf_export_queue> GetAllCompletedUserItemParents()
        {
            using (var context = new callarelEntities())
            {
                // Like the query above, this filters on status and type only, not on the parent
                // id.
                return context.netcdf_export_queue.Where(x => _completedExportStatusIDs.Contains(x.netcdf_export_status_id) && x.netcdf_export_type_id == (int)NetCdfExportType.User).ToList();
            }
        }

        public netcdf_export_queue FindById(int id)
        {
            using (var context = new callarelEntities())
            {
                // Returns null when no row has this id; the entity is no longer tracked once the
                // context is disposed.
                return context.netcdf_export_queue.Find(id);
            }
        }

        /// <summary>
        /// If this export is part of a set of user criteria exports, get the master parent export
        /// </summary>
        /// <param name="export"></param>
        /// <returns></returns>
        public netcdf_export_queue GetParent(netcdf_export_queue export)
        {
            using (var context = new callarelEntities())
            {
                return GetParent(export, context);
            }
        }

        /// <summary>
        /// If this export is part of a set of user criteria exports, get the master parent export
        /// </summary>
        /// <param name="export"></param>
        /// <returns></returns>
        public netcdf_export_queue GetParent(netcdf_export_queue export, callarelEntities context)
        {
            // Walks up one level per call until a row has no parent, e.g. row 7 with parent 4,
            // whose parent id is null, returns row 4.
            if (export.netcdf_export_queue_parent_id.HasValue)
            {
                var parent = context.netcdf_export_queue.Find(export.netcdf_export_queue_parent_id);
                return GetParent(parent, context);
            }
            else
                return export;
        }

        public List<netcdf_export_queue> GetChildren(netcdf_export_queue export)
        {
            using (var context = new callarelEntities())
            {
                // Only direct children match; rows further down the tree are not included.
                return context.netcdf_export_queue.Where(x => x.netcdf_export_queue_parent_id == export.netcdf_export_queue_id).ToList();
            }
        }

        public List<netcdf_export_queue> GetChildren(int parentExportID)
        {
            using (var context = new callarelEntities())
            {
                return context.netcdf_export_queue.Where(x => x.netcdf_export_queue_parent_id == parentExportID).ToList();
            }
        }

        public void SetOutputFile(netcdf_export_queue export, string outputFile)
        {
            SetOutputFile(export.netcdf_export_queue_id, outputFile);
        }

        public void SetOutputFile(int id, string outputFile)
        {
            using (var context = new callarelEntities())
            {
                context.Database.CommandTimeout = 300;//set the db timeout to 300 seconds (5 minutes) - it's sometimes slow
                // Find attaches the row to this context, so change tracking writes only the
                // changed output_file column on SaveChanges.
                netcdf_export_queue export = context.netcdf_export_queue.Find(id);

                export.output_file = outputFile;
                context.SaveChanges();
            }
        }


        /// <summary>
        /// Get the total progress of this export, including any children or grand-children, as a decimal from (0,1) inclusive
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public double? GetExportProgress(int id)
        {
            using (var context = new callarelEntities())
            {
                var parentExport = context.netcdf_export_queue.Find(id);
                // Null tells the caller there is no progress to report, as distinct from 0 for a
                // run that has not started.
                if (parentExport == null || parentExport.netcdf_export_status_id == (int)NetCdfExportStatus.Cancelled)//if the parent doesn't exist (or was cancelled), we can't progress in it!
                {
                    return null;
                }
                // A finished root reports 1 without looking at its children.
                if (parentExport.netcdf_export_status_id == (int)NetCdfExportStatus.CompletedSuccessfully || parentExport.netcdf_export_status_id == (int)NetCdfExportStatus.CompletedWithException || parentExport.netcdf_export_status_id == (int)NetCdfExportStatus.Cancelled)//if the parent had finished or failed, we are done!
                {
                    return 1;
                }

                // Counts direct children only, the same single level that GetChildren uses.
                int count = context.netcdf_export_queue.Count(x => x.netcdf_export_queue_parent_id == id);
                int finished = context.netcdf_export_queue.Count(x => x.netcdf_export_queue_parent_id == id && (x.netcdf_export_status_id == (int)NetCdfExportStatus.CompletedSuccessfully || x.netcdf_export_status_id == (int)NetCdfExportStatus.CompletedWithException || x.netcdf_export_status_id == (int)NetCdfExportStatus.Cancelled));

                // Returning early also avoids dividing by the extra combination step alone.
                if (count == 0) { return 0; }//if there are no children, assume it is just starting

                // Example: 4 children with 3 finished gives 3 / 5 = 0.6. With every child finished
                // the result is count/(count+1), e.g. 0.8, so only a finished root reports 1.
                return (double)finished / (count + 1);//estimate progress by assuming that each child takes progeress to complete, and +1 to reflect the final combination step

            }
        }

        /// <summary>
        /// Get the IDs of completed parent exports whose end date is before the given cutoff date
        /// </summary>
        /// <param name="cutoffDate"></param>
        /// <returns></returns>
        public IEnumerable<int> GetParentExportsPriorTo(DateTime cutoffDate)
        {
            using (var context = new callarelEntities())
            {
                // Selects root rows only, whose status is in the completed list and whose end_date
                // is set and earlier than the cutoff; ToList runs the query while the context is
                // open.
                return context.netcdf_export_queue.Where(ex => ex.netcdf_export_queue_parent_id == null && _completedExportStatusIDs.Contains(ex.netcdf_export_status_id) && ex.end_date.HasValue && ex.end_date < cutoffDate)
                              .Select(x => x.netcdf_export_queue_id).ToList();
            }
        }

        /// <summary>
        /// Delete the given parent exports, and all of their children
        /// </summary>
        /// <param name="parentExportIDs"></param>
        public void DeleteWithChildren(IEnumerable<int> parentExportIDs)
        {
            using (var context = new callarelEntities())
            {
                // The ids are enumerated here and again in the query below, so a lazily computed
                // sequence is evaluated twice.
                foreach (var parentID in parentExportIDs)
                {
                    // Children are found one level down per parent; ids with no children add
                    // nothing.
                    IEnumerable<netcdf_export_queue> children = context.netcdf_export_queue.Where(ex => ex.netcdf_export_queue_parent_id == parentID).ToList();
                    context.netcdf_export_queue.RemoveRange(children);
                }

                // Ids with no matching row are ignored rather than raising an error.
                IEnumerable<netcdf_export_queue> parents = context.netcdf_export_queue.Where(x => parentExportIDs.Contains(x.netcdf_export_queue_id));
                context.netcdf_export_queue.RemoveRange(parents);

                // One SaveChanges deletes the children and parents together, so either all of the
                // deletes are applied or none are.
                context.SaveChanges();
            }


        }

        #endregion


    }
}
