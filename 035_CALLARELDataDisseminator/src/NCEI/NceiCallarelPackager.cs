/*
 * Builds one day's NCEI submission as a zip in a fresh folder under the CALLAREL data directory,
 * and writes a SHA-1 of that zip beside it. BuildPackage gathers the day's RAW and TW calc logs
 * through RawFileUtils and copies each into the archive. It then adds the vessel profile XML, a
 * manifest hashing every copied entry, and the configuration releases that apply to the day, all
 * through one ArchiveWriter. The package hash is computed only after that writer is disposed.
 * Progress goes to the optional callback, and cancellation is checked between stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using NLog;
using System.IO;
using CALLAREL.DataDisseminator.NCEI.IO;
using CALLAREL.NetCdf.Models.Extraction;
using RENVARIA.Common.Encryption;
using System.Xml.Linq;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.VesselProfileRepositories;
using CALLAREL.VesselProfileModel;
using CALLAREL.AppSettingsRepositories;
using System.Threading;

namespace CALLAREL.DataDisseminator.NCEI
{
    public class NceiCallarelPackager : INceiPackager
    {

        private const string REBEX_KEY = "REBEX_LICENSE_KEY_PLACEHOLDER";

        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly IVesselProfileRepository _vesselRepo;
        private readonly IDeviceConfigurationRepository _deviceConfigRepo;
        private string DefaultCallarelFolder { get => _appSettingsRepo.GetApplicationSetting("DefaultCALLARELFolder");}
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public NceiCallarelPackager(IAppSettingsRepository appSettingsRepo, IVesselProfileRepository vesselRepo, IDeviceConfigurationRepository deviceConfigRepo)
        {
            _appSettingsRepo = appSettingsRepo;
            _vesselRepo = vesselRepo;
            _deviceConfigRepo = deviceConfigRepo;
            // Sets the library licence key only when none is set yet, so a key already set
            // elsewhere in the process is kept.
            if (string.IsNullOrWhiteSpace(Rebex.Licensing.Key)) Rebex.Licensing.Key = REBEX_KEY;
        }
  
        public string BuildPackage(DateTime dayToPackage, int exportId, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
        {
            _logger.Trace($"Building NCEI package for {dayToPackage}");

            // Combines the packaged day with the current UTC time, so packaging the same day twice
            // gives different names for the folder, zip, manifest and hash files.
            string dateStamp = $"{dayToPackage:MM-dd-yyyy}_{DateTime.UtcNow:HH-mm-ss}";
            string targetFolder = Path.Combine(DefaultCallarelFolder, "Data", "NCEI", dateStamp, Guid.NewGuid().ToString());
            VesselInformation vInfo = _vesselRepo.GetProfiles().VInfo;

            if (Directory.Exists(targetFolder)) { Directory.Delete(targetFolder, true); }
            Directory.CreateDirectory(targetFolder);

            // Delegate BeginInvoke starts each callback asynchronously without waiting, so
            // progress reports can arrive out of order relative to each other and to the packaging
            // work.
            if (percentPackaged != null) { percentPackaged.BeginInvoke(dayToPackage, 0, null, null); } //convention is to report 0 progress at init

            var zipFileToSubmit = Path.Combine(targetFolder, "callarel.ncei.data." + vInfo.CallSign+ "." + dateStamp + ".zip");

            // Passing true opens the archive at once; leaving this block disposes it, which writes
            // the finished zip to disk before it is hashed below.
            using (var archiveWriter = new ArchiveWriter(zipFileToSubmit, true))
            {
                DateTime tempDepth_DateTime = dayToPackage.Date;
                // The day runs from midnight to one tick before the next midnight, and
                // RawFileUtils treats both ends as inclusive, so a file stamped exactly at the
                // next midnight belongs only to the next day.
                DateTime endDepth_DateTime = tempDepth_DateTime.AddDays(1.0).AddTicks(-1);

                string apps = _appSettingsRepo.GetApplicationSetting("OutputFileNameFormat");
                // On a failed parse TryParse leaves the value at zero, which is the number the
                // error logs and the number passed on to pick the file name parser.
                if (!int.TryParse(apps, out int outputFileNameFormat)) 
                { 
                   _logger.Error($"OutputFileNameFormat not found in app_settings!  Using value {outputFileNameFormat}"); 
                }

                List<RawFile> rawFiles = RawFileUtils.GetRawFilesInRange(DefaultCallarelFolder, tempDepth_DateTime, endDepth_DateTime, outputFileNameFormat).ToList();
                System.IO.Compression.ZipArchive zip = archiveWriter.Archive;

                for (int i = 0; i < rawFiles.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    RawFile rawFile = rawFiles[i];

                    try
                    {
                        var entry = zip.CreateEntry(rawFile.EntryName, System.IO.Compression.CompressionLevel.Fastest);
                            
                        // The source is opened with FileShare.ReadWrite so a log still held open
                        // for writing by another process can be copied; any failure here is logged
                        // and the loop moves on to the next file.
                        using (var stream = entry.Open())
                        using (var fstream = new FileStream(rawFile.FilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                        {
                            fstream.CopyTo(stream);
                        }

                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error adding file to raw file zip: " + rawFile.FilePath);
                        // Swallow the error and keep packaging the remaining files.
                    }
                    // Percent is computed before the current file is counted: with 4 files the
                    // reports are 0, 25, 50 and 75, and the final 100 comes after the hash. An
                    // empty list skips the loop, so the division never sees a zero count.
                    if (percentPackaged != null) { percentPackaged.BeginInvoke(dayToPackage, (i * 100) / rawFiles.Count, null, null); }
                }

                // These metadata stages must run inside the using block, and the manifest must
                // follow the copy loop, because it reopens the raw entries that loop wrote.
                SaveVesselMetadata(archiveWriter);
                token.ThrowIfCancellationRequested();

                // We need to generate a submission manifest that contains sha1s of all of the raw data zip files
                SaveSubmissionManifest(rawFiles, $"callarel.ncei.metadata.manifest.{vInfo.CallSign}.{dateStamp}.xml", archiveWriter);
                token.ThrowIfCancellationRequested();

                SaveDeviceConfigurations(tempDepth_DateTime, endDepth_DateTime, archiveWriter);
                token.ThrowIfCancellationRequested();
            }

            _logger.Trace("Zipping of " + dayToPackage.ToShortDateString() + " for NCEI submission is complete");
            token.ThrowIfCancellationRequested();

            // Compute a Hash of the entire package and store it in a file beside the package
            var hashFile = Path.Combine(targetFolder, "callarel.ncei.metadata.hash."+ vInfo.CallSign + "." + dateStamp +".sha1");
            // Runs after the archive is disposed because only then is the zip complete on disk. A
            // hash failure is logged inside and does not stop the method from returning.
            SaveHashOfPackageItself(zipFileToSubmit, hashFile);

            if (percentPackaged != null) { percentPackaged.BeginInvoke(dayToPackage, 100, null, null); }

            // The returned folder holds both the zip and the hash file; the transmitters upload
            // every file directly inside it.
            return targetFolder;
        }

        /// <summary>
        /// Stores Vessel.xml to the data package
        /// </summary>
        /// <param name="archiveWriter"></param>
        private void SaveVesselMetadata(ArchiveWriter archiveWriter)
        {
            _logger.Trace("Generating vessel manifest for NCEI submission");

            // The profile is fetched again here, so the XML reflects the repository at this moment
            // rather than the vInfo read at the start of BuildPackage.
            var vessel = _vesselRepo.GetProfiles();
            var serializer = new XmlSerializer(typeof(VesselModel));
            string newVesselMetadataFilename = $"callarel.ncei.metadata.ship.{vessel.VInfo.CallSign}.{DateTime.UtcNow.ToString("yyyyMMddHHmmssZ")}.xml";

            using (var stream = archiveWriter.OpenEntry(newVesselMetadataFilename))
            using (var sw = new StreamWriter(stream))
            {
                serializer.Serialize(sw, vessel);
            }
        }

        /// <summary>
        /// This is a manifest of all of the raw data files that we're sending to NCEI so that they can quickly verify that all data was received
        /// </summary>
        /// <param name="rawFiles"></param>
        /// <param name="fileName"></param>
        private void SaveSubmissionManifest(List<RawFile> rawFiles, string fileName, ArchiveWriter archiveWriter)
        {
            _logger.Trace("Generating submission manifest for NCEI submission into " + archiveWriter.FilePath);

            var files = new List<XElement>();

            foreach (RawFile f in rawFiles)
            {
                // Entries are read back from the open archive, so each SHA1 is computed over the
                // file's uncompressed contents as stored in the zip, not over the compressed
                // bytes.
                using (var s = archiveWriter.Archive.GetEntry(f.EntryName).Open())
                {
                    files.Add(new XElement("File",
                        new XAttribute("SHA1", HashManager.GetSha1Hash(s)),
                        new XElement("SourcePath", f.FilePath),
                        new XElement("ZipPath", f.EntryName)
                    ));
                }
            }

            // The package zip itself is listed without a SHA1 attribute because it is still being
            // written; its hash goes into the separate file beside the package.
            files.Add(new XElement("File",
                        new XElement("SourcePath", archiveWriter.FilePath),
                        new XElement("ZipPath", Path.GetFileName(archiveWriter.FilePath))
                    ));

            var doc = new XDocument(new XElement("SubmissionManifest", files));
            using (var s = archiveWriter.OpenEntry(fileName))
            {
                doc.Save(s);
            }
        }

        /// <summary>
        /// Includes configuration release for the given date(s)
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="archiveWriter"></param>
        private void SaveDeviceConfigurations (DateTime startTime, DateTime endTime, ArchiveWriter archiveWriter)
        {
            // Releases are walked newest first. Each one stamped before endTime is written, and
            // the walk stops at the first one at or before startTime, which is itself written. For
            // example, releases at 10:00 on the day, at 08:00 the day before and a week earlier
            // yield the first two. A release after the day is skipped without stopping the walk.
            var configReleasesSorted = _deviceConfigRepo.ConfigurationReleases.OrderByDescending(x => x.ReleaseTimestamp);
            var configReleaseEnumerator = configReleasesSorted.GetEnumerator();

            foreach (var configRelease in configReleasesSorted)
            {
                // if this config release is was produced by CFE during or before this day
                if (configRelease.ReleaseTimestamp < endTime)
                {
                    using (var stream = archiveWriter.OpenEntry($"config_release_{configRelease.XmlReleaseID}.xml"))
                    {
                        configRelease.DeviceConfigurationXml.Save(stream);
                    }
                }

                if (configRelease.ReleaseTimestamp <= startTime)
                {
                    break; 
                }
            }
        }

        /// <summary>
        /// Calculates a SHA1 hash for the zip file
        /// </summary>
        /// <param name="zipFileToSubmit"></param>
        /// <param name="hashFilePath"></param>
        private void SaveHashOfPackageItself (string zipFileToSubmit, string hashFilePath) 
        { 
          try
            {
                _logger.Trace("Generating SHA hash for NCEI submission package - " + zipFileToSubmit);

                var hash = HashManager.GetSha1Hash(zipFileToSubmit);
                if (hash is null)
                {
                    _logger.Error("Error generating hash!");
                    return;
                }
                using (StreamWriter streamWriter = new StreamWriter(hashFilePath))
                {
                    streamWriter.Write(hash);                    
                }


            }
            catch (Exception e)
            {
                // Any exception while hashing or writing the hash file is logged and swallowed, so
                // BuildPackage still returns the folder.
                _logger.Error(e, "Error generating temporary SHA file!");
            }

        }


    }
}
