/*
 * Collects raw log files whose parsed timestamp lies in a requested range into a new zip in a temp
 * folder and returns the zip's path. The raw data root and the temp folder both sit under the
 * folder named by the DefaultCALLARELFolder app setting. The OutputFileNameFormat setting picks
 * the parser used to read each file's timestamp. A file that cannot be added is logged and
 * skipped, so the zip may hold fewer files than matched; any other failure is logged and yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.NetCdf.Models.Extraction;
using CALLAREL.NetCdf.Models.WCF;

namespace CALLAREL.NetCdf.Extraction
{
    public class RawFileExtractor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _defaultCALLARELFolder;
        private readonly string _rootDir;
        private readonly string _tempDir;
        private readonly IAppSettingsRepository _appSettingsRepository;

        public RawFileExtractor(IAppSettingsRepository appSettingsRepository)
        {
            _defaultCALLARELFolder = appSettingsRepository.GetApplicationSetting("DefaultCALLARELFolder");
            _rootDir = Path.Combine(_defaultCALLARELFolder, "DATA\\RAW DATA");
            _tempDir = Path.Combine(_defaultCALLARELFolder, @"Data\NetCdf\Temp");
            _appSettingsRepository = appSettingsRepository;
        }

        public string Extract(RawFileExportContract exportJob)
        {
            try
            {
                string zipPath = getTempFilePath();

                // The archive is disposed before the path is returned, which finishes writing the
                // zip, so the caller receives a complete file.
                using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (RawFile raw in getRawFilesInRange(exportJob.StartDate, exportJob.EndDate))
                    {
                        try
                        {
                            // Entries are named by file name only, without the subfolder. The
                            // source is opened with ReadWrite sharing so it can be read while
                            // another process holds it open for writing.
                            using (Stream zipEntryStream = archive
                                .CreateEntry(raw.FileName, CompressionLevel.Fastest)
                                .Open())
                            using (FileStream sourceStream = new FileStream(raw.FilePath, FileMode.Open,
                                FileAccess.Read, FileShare.ReadWrite))
                            {
                                sourceStream.CopyTo(zipEntryStream);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error adding file to raw file zip: " + raw.FilePath);
                        }
                    }
                }

                return zipPath;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error when extracting raw files for range:" +
                    $" {exportJob.StartDate:u} - {exportJob.EndDate:u}");

                return null;
            }
        }

        private List<RawFile> getRawFilesInRange(DateTime startDate, DateTime endDate)
        {
            IRawFileParser rawFileParser = RawFileParserFactory.CreateRawFileParser(getOutputFileFormat());
            List<RawFile> rawFiles = new List<RawFile>();

            // Searches every subfolder for *.RAW.log and skips files the parser rejects. Both
            // range ends are inclusive, so a file stamped exactly at the end date is included.
            foreach (string filePath in Directory.EnumerateFiles(_rootDir, "*.RAW.log", SearchOption.AllDirectories))
            {
                if (rawFileParser.TryParse(filePath, out RawFile rawFile) &&
                    rawFile.Timestamp >= startDate && rawFile.Timestamp <= endDate)
                {
                    rawFiles.Add(rawFile);
                }
            }

            return rawFiles;
        }

        private string getTempFilePath()
        {
            if (!Directory.Exists(_tempDir))
                Directory.CreateDirectory(_tempDir);

            string filePath;

            // A fresh GUID name is drawn until it does not collide with an existing file.
            do
            {
                filePath = Path.Combine(_tempDir, $"{Guid.NewGuid()}.zip");
            }
            while (File.Exists(filePath));

            return filePath;
        }

        private int getOutputFileFormat()
        {
            // On a missing or non-numeric setting TryParse leaves format at 0, which is logged and
            // then still used to pick the parser.
            if (!int.TryParse(_appSettingsRepository.GetApplicationSetting("OutputFileNameFormat"),
                out int format))
            {
                _logger.Error(
                    $"OutputfileNameFormat not found in app_settings!  Using value {format}");
            }
            return format;
        }
    }
}
