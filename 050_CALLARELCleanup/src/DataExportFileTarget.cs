/*
 * Deletes NetCDF data export files and their database records that are older than a cutoff date.
 * The work runs on a thread-pool task: it looks up parent export IDs before the cutoff, removes
 * each export's files through the file handler, then deletes those records and their children
 * through the repository. Any exception is logged and reported as a false result, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using CALLAREL.Common.Interfaces;
using CALLAREL.NetCdf;
using CALLAREL.NetCdf.Repositories;

namespace CALLAREL.Cleanup
{
    public class DataExportFileTarget : ICleanupData
    {
        private readonly INetCdfExportRepository _netCdfExportRepo;
        private readonly NetCdfExportFileHandler _netCdfFileHandler;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DataExportFileTarget(INetCdfExportRepository netCdfExportRepo, NetCdfExportFileHandler netCdfFileHandler)
        {
            _netCdfExportRepo = netCdfExportRepo;
            _netCdfFileHandler = netCdfFileHandler;
        }

        public async Task<bool> CleanupDataPriorTo(DateTime cutoffDate)
        {
            return await Task.Run(() =>
            {
                try
                {
                    IEnumerable<int> exportIds = _netCdfExportRepo.GetParentExportsPriorTo(cutoffDate);
                    _logger.Info($"Deleting data export files prior to {cutoffDate}");
                    foreach (var exportId in exportIds)
                    {
                        _netCdfFileHandler.DeleteExportFiles(exportId);
                    }

                    _logger.Info($"Deleting data export records in the database prior to {cutoffDate}");
                    // Records are deleted only after every export's files were removed, so a
                    // failed file deletion skips this step and keeps the records.
                    _netCdfExportRepo.DeleteWithChildren(exportIds);
                    return true;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Error in call to DataExportFileTarget.CleanupDataPriorTo");
                    // A false result lets the caller count this as one failed target.
                    return false;
                }
            });
        }
    }
}
