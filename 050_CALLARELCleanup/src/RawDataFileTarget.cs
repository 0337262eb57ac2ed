using System;
using System.IO;
using System.Threading.Tasks;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Common.Interfaces;
using CALLAREL.DataDisseminator.NCEI;
using CALLAREL.Exceptions;
using CALLAREL.NetCdf.Models.Extraction;

namespace CALLAREL.Cleanup
{
    internal class RawDataFileTarget : ICleanupData
    {
        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pass in the appSettingsRepo for detecting the Raw file path and format.
        /// </summary>
        /// <param name="appSettingsRepo"></param>
        public RawDataFileTarget(IAppSettingsRepository appSettingsRepo)
        {
            _appSettingsRepo = appSettingsRepo;
        }

        /// <summary>
        /// Delete all raw files prior to the given cutoff date.  Cutoff date should be the
        /// earliest date to keep in the form :  DateTime(2016, 2, 29, 0, 0, 0, 0).  If the cut off date
        /// is DateTime(2016, 2, 29, 0, 0, 0, 0) then the raw files for that date will not be deleted because
        /// the delete range in this method will be from DateTime.MinValue to cutoffDAte.  There may be some 
        /// remnants of data at the end of the day Feb 29, 2016, but those will/should be handled when the file 
        /// for the next day is deleted.
        /// </summary>
        /// <param name="cutoffDate">The date to NOT delete, and to delete everything prior to that date.</param>
        /// <returns></returns>
        public async Task<bool> CleanupDataPriorTo(DateTime cutoffDate)
        {
            // The file system work is synchronous, so it runs on the thread pool and can overlap
            // with the other targets.
            return await Task.Run(() =>
            {
                try
                {
                    // The raw and calculated files are both searched under this one folder.
                    string sourcePath = _appSettingsRepo.GetApplicationSetting("DefaultCALLARELFolder");
                    // The file name format must parse as an integer. Otherwise nothing is deleted
                    // and the target reports false.
                    if (!int.TryParse(_appSettingsRepo.GetApplicationSetting("OutputFileNameFormat"),out int fileNameFormat))
                    {
                        throw new MissingApplicationSettingException("OutputFileNameFormat not found in app_settings");
                    }

                    //Everything prior to the start date of the first file to NOT delete.
                    //So, if the cutoffDate is Feb 29, 2016 at 01:15, the files to delete will only
                    //include those up until the end of Feb 28.  The first file to delete would
                    //start with DateTime.MinValue i.e., the start of DateTime values supported.
                    //Also, if the cutoffDate is Feb 28, 2016 at 23:59:59.9999, the files to delete
                    //will include from DateTime.MinValue up until the end of Feb 28.  Basically,
                    //this cutoff date of Feb 28, 2016 will include all the files on Feb 28.  For example,
                    //if the default format for the raw files are hourly, there could be 24 hourly files for
                    //each of day 2016-02-26, 2016-02-27, and 2016-02-28.  With a cutoff date of Feb 28 at
                    //23:59:59.9999, files for 2016-02-25, 2016-02-26, and 2016-02-27 will be removed.  Once
                    //the 2016-02-28 again rolls past 12am on Feb 29, the 2016-02-28 files would be removed.
                    cutoffDate = cutoffDate.Subtract(new TimeSpan(0, 0, 0, 0, 1));

                    //Delete the raw files
                    var rawFiles = RawFileUtils.GetRawFilesInRange(
                        sourcePath, 
                        DateTime.MinValue,
                        cutoffDate,
                        fileNameFormat);

                    // If any deletion throws, the remaining raw files and all calculated files are
                    // left in place and the target reports false.
                    foreach (RawFile file in rawFiles)
                    {
                        File.Delete(file.FilePath);
                    }

                    //Delete the calculated files
                    var calcFiles = RawFileUtils.GetCalculatedFilesInRange(
                        sourcePath,
                        DateTime.MinValue,
                        cutoffDate,
                        fileNameFormat);

                    // Calculated files use the same range and format as the raw files, so both
                    // stores are cut at the same point.
                    foreach (RawFile file in calcFiles)
                    {
                        File.Delete(file.FilePath);
                    }

                    return true;
                }
                catch (Exception exception)
                {
                    // Exceptions are logged and turned into false so that the manager's combined
                    // result reflects this target's failure.
                    _logger.Error(exception, "Error in call to CleanupDataPriorTo");
                    return false;
                }
            });
        }
    }
}
