using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NLog;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Repositories;

namespace CALLAREL.NetCdf
{
    /// <summary>
    /// Resolves output folders and file names for exports, and zips, reads and deletes the exported
    /// files.
    /// </summary>
    public class NetCdfExportFileHandler
    {
        private readonly string _netCdfOutputFolderSetting;
        private readonly INetCdfExportRepository _exportRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly ICommonServices _commonServices;
        private readonly Logger _logger;
        private string DefaultCallarelFolder => _appSettingsRepository.GetApplicationSetting("DefaultCALLARELFolder");

        public NetCdfExportFileHandler(INetCdfExportRepository exportRepository, 
            IAppSettingsRepository appSettingsRepository, ICommonServices commonServices)
        {
            _logger = LogManager.GetCurrentClassLogger();
            _exportRepository = exportRepository;
            _appSettingsRepository = appSettingsRepository;
            _commonServices = commonServices;

            // get the configuration name
            if (!AppSettingsManager.TryReadSetting(_exportRepository.NetCdfSvcConfig,
                "OutputFolder", out _netCdfOutputFolderSetting))
            {
                // Relative default used when the service configuration has no OutputFolder; it is
                // combined under the DefaultCALLARELFolder setting.
                _netCdfOutputFolderSetting = @"Data\NetCDF\Output";
            }
        }

        /// <summary>
        /// Compresses all the child exports of the given parent export service queue. This will not clear the individual child export files.
        /// </summary>
        /// <param name="parentExport">The export queue that has children</param>
        /// <exception cref="ArgumentException">The <see cref="parentExport"/> cannot be a child itself.</exception>
        /// <returns>The name of the zipped output file.</returns>
        public string ZipAllChildExports(netcdf_export_queue parentExport)
        {
            // Only the Finished children are included; the query runs lazily while the archive is
            // written.
            var exports = _exportRepository.GetChildren(parentExport)
                .Where(x => x.netcdf_export_status_id == (int)NetCdfExportStatus.CompletedSuccessfully)
                .Select(x => getFullOutputFilePath(x));
            var folder = getOutputFolder(parentExport);
            // Archive name is the parent id, e.g. export 42 gives "42.zip" in that parent's
            // folder. ZipArchiveMode.Create fails if that file already exists.
            var zippedFile = $"{parentExport.netcdf_export_queue_id}.zip";
            using (var archive = ZipFile.Open(Path.Combine(folder, zippedFile), ZipArchiveMode.Create))
            {
                foreach (var ex in exports)
                    archive.CreateEntryFromFile(ex, Path.GetFileName(ex), CompressionLevel.Optimal);
            }

            // Returns the bare name, not the full path; callers join it with the parent's folder.
            return zippedFile;
        }

        /// <summary>
        /// Reads the exported file of the export with the given id into a byte array.
        /// </summary>
        /// <param name="id">The id of the export queue item</param>
        /// <returns>The bytes of the output file</returns>
        public byte[] ReadOutputFile(int id)
        {
            var export = _exportRepository.FindById(id);
            return ReadOutputFile(export);
        }

        /// <summary>
        /// Reads the exported file into a byte array.
        /// </summary>
        /// <param name="export">The service queue that contains the location of the output file</param>
        /// <returns>The bytes of the output file</returns>
        public byte[] ReadOutputFile(netcdf_export_queue export)
        {
            return File.ReadAllBytes(getFullOutputFilePath(export));
        }

        /// <summary>
        /// Reads the export queue and returns the full local system path of the output file
        /// </summary>
        /// <param name="id">The id of the export queue item</param>
        /// <returns></returns>
        public string GetFullOutputFilePath(int id)
        {
            var export = _exportRepository.FindById(id);
            return getFullOutputFilePath(export);
        }

        /// <summary>
        /// Get the path of an exported file based on an export queue
        /// </summary>
        /// <param name="export">The service queue that contains the location of the output file</param>
        /// <returns>The full path to the service output file including the path and filename</returns>
        private string getFullOutputFilePath(netcdf_export_queue export)
        {
            var folder = getOutputFolder(export);
            var filename = export.output_file;
            // With no stored file name, the name is rebuilt from the configuration and start date,
            // so it must match how it was generated at write time.
            if (filename == null)
            {
                var config = _commonServices.GetConfigModel(export) as ConfigModel;
                filename = getOutputFilename(config, export);
            }

            return Path.Combine(folder, filename);
        }

        /// <summary>
        /// Gets the output folder of an exported file based on an export queue
        /// </summary>
        /// <param name="export">The service queue that contains the location of the output file</param>
        /// <returns>The path to the directory which holds the output file(s)</returns>
        private string getOutputFolder(netcdf_export_queue export)
        {
            var subFolder = getSubDirectoryForExport(export);

            // CreateDirectory also returns an existing folder, so every path lookup guarantees the
            // folder exists.
            return Directory.CreateDirectory(Path.Combine(DefaultCallarelFolder, _netCdfOutputFolderSetting, subFolder)).FullName;
        }

        /// <summary>
        /// Finds the appropriate subfolder given an export queue record.
        /// </summary>
        /// <param name="export">The service queue that contains the location of the output file</param>
        /// <returns>The path to be appended to <code>DefaultCallarelFolder\OutputFolder</code>, based on the type of export</returns>
        /// <exception cref="ArgumentException">The <see cref="export"/> cannot be a child itself.</exception>
        private string getSubDirectoryForExport(netcdf_export_queue export)
        {
            // Parent and child exports resolve to the same folder, "<type>\<parent id>", so all
            // files of one export sit together.
            var parent = _exportRepository.GetParent(export);
            var exportType = (NetCdfExportType)parent.netcdf_export_type_id;

            if (exportType == NetCdfExportType.Child)
                throw new ArgumentException($"Parent queue type cannot be {NetCdfExportType.Child}");

            return Path.Combine(exportType.ToString(), parent.netcdf_export_queue_id.ToString());
        }

        /// <summary>
        /// Generates the output filename for an export task queue item (if that export contained a single config)
        /// </summary>
        /// <param name="name">The name of the file, as referenced by that file's name XML element</param>
        /// <param name="startDate">The observation time of the first message in the file</param>
        /// <param name="ext">the file extension to attach to the file name (i.e. "nc")</param>
        /// <returns></returns>
        private string getOutputFilename(string name, DateTime startDate, string ext = "nc")
        {
            try
            {
                return _appSettingsRepository.GetOutputFilename(name, startDate, string.Empty, ext);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error getting output filename for config {name}");
                // A failed name lookup is logged and yields null, which makes the later
                // Path.Combine throw.
                return null;
            }
        }

        /// <summary>
        /// Generates the output filename for an export task queue item (if that export contained a single config)
        /// </summary>
        /// <param name="configModel">The definition of the config as it was recorded so as to create the filename</param>
        /// <param name="export">the export queue item to us for filename parameters</param>
        /// <param name="ext">the file extension to attach to the file name (i.e. "nc")</param>
        /// <returns></returns>
        private string getOutputFilename(IConfigModel configModel, netcdf_export_queue export, string ext = "nc")
        {
            // Assumes start_date is set; a null start_date throws on the cast.
            return getOutputFilename(configModel.Name, (DateTime)export.start_date, ext);
        }

        /// <summary>
        /// Gets the output filename for an export task queue item (including the full path), generating it
        /// if the task does not have it.
        /// </summary>
        /// <param name="configModel">The definition of the device message as defined by the dataset configuration file</param>
        /// <param name="export">The task for this export to create an output file name for</param>
        /// <returns></returns>
        public string GetOutputFilenameAndPath(IConfigModel configModel, netcdf_export_queue export)
        {
            var folder = getOutputFolder(export);
            // The extension follows the format: "txt" for Raw, "nc" otherwise.
            var ext = export.netcdf_export_format_id == (int)NetCdfExportFormat.RawFile ? "txt" : "nc";
            var filename = getOutputFilename(configModel, export, ext);

            return Path.Combine(folder, filename);
        }

        /// <summary>
        /// Deletes all the export files for a parent export
        /// </summary>
        /// <param name="parentExportID"></param>
        public void DeleteExportFiles(int parentExportID)
        {
            _logger.Trace($"Deleting data export files for parent data export {parentExportID}");
            var parentExport = this._exportRepository.FindById(parentExportID);

            // getOutputFolder creates the folder before the check, so the Exists test below is
            // always true.
            var folder = getOutputFolder(parentExport);

            if (Directory.Exists(folder))
            {
                _logger.Info($"Deleting data export folder {folder} for parent data export {parentExportID}");
                Directory.Delete(folder, recursive: true);
            }
            else
            {
                _logger.Warn($"Data export folder {folder} for parent data export {parentExportID} does not exist, and can't be deleted.");
                return;
            }
        }

    }
}
