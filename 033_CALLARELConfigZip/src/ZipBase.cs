/*
 * Shared base for zip packages that carry a configuration XML plus data files, built either from a
 * release for export or from a zip on disk for import. On export, createZipArchive asks the
 * subclass for the config XML and file IDs, writes them into a per-instance temp folder, pulls
 * each file from the repository's archive store and zips the folder into the temp directory. On
 * import, LoadZip extracts the zip into that folder, loads the config XML, calls the subclass's
 * validateZip and turns each other file into a CallarelFileModel by looking up its ID and name in
 * the XML. Dispose removes the temp folder and, unless this instance created the zip, the zip file
 * as well.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

using CALLAREL.FileRepository;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;

using NLog;

namespace CALLAREL.ConfigZip
{
    public abstract class ZipBase : IDisposable
    {
        public ZipBase(ZipArchiveType zipType, ICallarelFileRepository fileRepo)
        {
            ZipType = zipType;
            _fileRepository = fileRepo;
            // Each instance gets its own folder: the temp path plus 32 hex digits. GetTempPath
            // ends with a separator, so plain concatenation forms the path. The folder is not
            // created here.
            UnpackedFolder = Path.GetTempPath() + Guid.NewGuid().ToString("N");
            IsValid = false;
            IsUnpacked = false;

            // The zip type fixes which config XML file name is written and looked for; an unknown
            // type fails construction.
            switch (ZipType)
            {
                case ZipArchiveType.ZipShip:
                    ConfigXmlFileName = ZipShipConfigXmlFilename;
                    break;
                case ZipArchiveType.FsdbPush:
                    ConfigXmlFileName = ZipFsdbPushConfigXmlFilename;
                    break;
                case ZipArchiveType.FsdbPull:
                    ConfigXmlFileName = ZipFsdbPullConfigXmlFilename;
                    break;
                default:
                    throw new ArgumentException("ZipType " + ZipType.ToString() + " not known.");
            }
        }

        public const string ZipShipConfigXmlFilename = "DeviceConfiguration.xml";
        public const string ZipFsdbPushConfigXmlFilename = "FsdbPushConfig.xml";
        public const string ZipFsdbPullConfigXmlFilename = "FsdbPullConfig.xml";

        public ZipArchiveType ZipType { get; protected set; }
        public string ZipArchiveFile { get; protected set; }
        public string UnpackedFolder { get; protected set; }        //folder where all the zip contents are placed
        public bool IsValid { get; protected set; }
        public bool IsUnpacked { get; protected set; }
        public XDocument ConfigXmlDocument { get; set; }
        public string ConfigXmlFileName { get; private set; }
        /// <summary>
        /// Filled only by unpackZipFile, with one entry per extracted non-config file in
        /// _zippedFiles order. Entries can be null.
        /// </summary>
        public List<CallarelFileModel> CallarelFiles { get; protected set; }
        /// <summary>
        /// Read by getCallarelFileFromZipFile to choose the file naming scheme, so it must be set
        /// before files are built from an unpacked zip.
        /// </summary>
        public bool IsPreVersion5ZipShip { get; set; }

        protected abstract XDocument getZipConfigXml(ConfigurationReleaseModel configRelease);
        protected abstract HashSet<Guid> getFileIDsForArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease);
        /// <summary>
        /// Full paths of the extracted files other than the config XML, set during unpacking.
        /// </summary>
        protected List<string> _zippedFiles = new List<string>();
        protected readonly ICallarelFileRepository _fileRepository;
        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by createZipArchive so that Dispose keeps the zip this instance made. After LoadZip
        /// it stays false, and Dispose deletes the loaded zip file.
        /// </summary>
        protected bool _persistZipArchiveFile = false;
        private bool _disposed = false;
        protected abstract bool validateZip();

        /// <summary>
        /// Writes the config XML, then each file, then zips the whole folder. A missing file throws
        /// CallarelFileException before any zip exists.
        /// </summary>
        protected string createZipArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease)
        {
            _logger.Info("Creating a " + this.ZipType.ToString() + " file.");
            // Set first, so Dispose will not delete the zip this call produces.
            _persistZipArchiveFile = true;

            XDocument configXml = getZipConfigXml(configRelease);
            // A second call on the same instance starts from an empty folder, so files from the
            // earlier call are not zipped again.
            if (Directory.Exists(UnpackedFolder))
            {
                _logger.Warn("CreateZipArchive called for a " + this.ZipType.ToString() + " when one already exists.  Deleting and recreating.");
                Directory.Delete(UnpackedFolder, true);
            }

            Directory.CreateDirectory(UnpackedFolder);

            _logger.Trace("Saving the " + ConfigXmlFileName + " to file.");
            string configXmlFile = Path.Combine(UnpackedFolder, ConfigXmlFileName);
            configXml.Save(configXmlFile);
            // Files are requested by ID. A null result stops the whole archive rather than
            // producing a zip with a file left out.
            var fileIDs = getFileIDsForArchive(configRelease, previousConfigRelease);
            foreach (Guid fileID in fileIDs)
            {
                _logger.Trace("Getting file from the database Archive File Store for CallarelFileID {0}.", fileID);
                CallarelFileModel sf = _fileRepository.GetFromArchiveStore(fileID, true, false);

                if (sf == null)
                {
                    _logger.Error("No file found in the Archive File Store for CallarelFileID {0}!  File will not be included in the {1} file.", fileID, ZipType.ToString());
                    throw new CallarelFileException(String.Format("File ID {0} not found in the release archive file store.  Please publish the configuration and try the {1} operation again.", fileID, ZipType.ToString()));
                }

                _logger.Trace("Creating temp file for CallarelFileID {0}.", fileID);
                // Each file is named by its CallarelFileID plus the original extension. Unpacking
                // recovers the ID from the text before the first dot.
                string tempFile = Path.Combine(UnpackedFolder, sf.CallarelFileID.ToString() + Path.GetExtension(sf.FileName));

                //write the filedata to disk
                using (FileStream fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                {
                    fileStream.Write(sf.FileData, 0, sf.FileData.Length);
                    fileStream.Flush();
                }
            }

            // add shipcode to filename
            string dateString = "-" + DateTime.Now.Year.ToString() + DateTime.Now.ToString("MM") + DateTime.Now.ToString("dd") + "-" + DateTime.Now.ToString("HH") + DateTime.Now.ToString("mm") + DateTime.Now.ToString("ss") + DateTime.Now.ToString("fff");
            // The ship code comes from the shared reference data, keyed by the release's ShipID.
            // The final name looks like ZipShip<code>-yyyyMMdd-HHmmssfff.zip, and the milliseconds
            // keep repeated exports apart.
            string shipCode = ReferenceModel.Instance.Ships[configRelease.ShipID].ShipCode;

            this.ZipArchiveFile = Path.Combine(Path.GetTempPath(), this.ZipType.ToString() + shipCode + dateString + ".zip");

            _logger.Info("Zipping temp files to " + ZipType.ToString() + " " + ZipArchiveFile + ".");
            // The zip goes to the temp directory, not inside UnpackedFolder, so the folder being
            // zipped never contains its own output. CreateFromDirectory fails if a file with that
            // name already exists.
            ZipFile.CreateFromDirectory(UnpackedFolder, ZipArchiveFile);

            return ZipArchiveFile;
        }
        public void LoadZip(string zipFile)
        {
            // Only existence is checked here. A bad archive is caught inside unpackZipFile and
            // shows up only as IsValid being false.
            if (!File.Exists(zipFile))
            {
                throw new FileNotFoundException("File " + zipFile + " not found.");
            }

            ZipArchiveFile = zipFile;
            unpackZipFile();
        }


        /// <summary>
        /// Reads a disk file into memory and, for image types, also makes a JPEG thumbnail.
        /// fileInfo, fileData and thumbnailData are all outputs, and thumbnailData stays null for
        /// anything that is not an image.
        /// </summary>
        public static void GetDataFromDiskFile(string filePathAndName, Logger nLogLogger, out FileInfo fileInfo, out byte[] fileData, out byte[] thumbnailData)
        {
            fileInfo = new FileInfo(filePathAndName);
            // The byte array is indexed by int, so files over int.MaxValue bytes are rejected
            // before the cast below.
            if (fileInfo.Length > int.MaxValue)
            {
                string err = String.Format("File {0} is larger than the maximum allowable size of {1} bytes (2GB).", filePathAndName, int.MaxValue);
                nLogLogger.Error(err);
                throw new ArgumentOutOfRangeException(err);
            }

            int fileSize = (int)fileInfo.Length;
            fileData = new byte[fileSize];         //actual data stored in the db
            thumbnailData = null;                   //only for images

            using (FileStream fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                nLogLogger.Trace("Reading the data for file {0}.", filePathAndName);
                //read the bytes into fileData
                long bytesRead = fs.Read(fileData, 0, fileSize);

                //if the file is an image, create the thumbnail
                if (MimeMapping.GetMimeMapping(filePathAndName).StartsWith("image/"))
                {
                    nLogLogger.Trace("Creating thumbnail for image file {0}.", filePathAndName);
                    // The read above moved the stream to its end, so it is rewound before the
                    // image is decoded from the same stream. Whether a file counts as an image is
                    // decided only from its extension, by MimeMapping.
                    fs.Seek(0, SeekOrigin.Begin);
                    //create a thumbnail
                    using (Image image = Image.FromStream(fs))
                    {
                        // The thumbnail is always 120 by 120 pixels, whatever the source's shape.
                        // The callback returning false is the abort callback that
                        // GetThumbnailImage requires.
                        Image thumbnail = image.GetThumbnailImage(120, 120, () => false, IntPtr.Zero);
                        using (MemoryStream stream = new MemoryStream())
                        {
                            thumbnail.Save(stream, ImageFormat.Jpeg);
                            thumbnailData = stream.ToArray();
                        }
                    }
                }
            }
        }
        protected void unpackZipFile()
        {
            try
            {
                _logger.Info("Unpacking the requested " + ZipType.ToString() + " file.");
                
                // ExtractToDirectory fails if any extracted file already exists in the folder. Any
                // exception in this method is logged and only leaves IsValid false, with
                // IsUnpacked possibly already true.
                ZipFile.ExtractToDirectory(ZipArchiveFile, UnpackedFolder);
                IsUnpacked = true;

                _logger.Trace(ZipType.ToString() + " file unpacked.");

                // The path is built with a backslash separator, so the config file is found only
                // at the top level of the archive.
                string xmlFileAndPath = UnpackedFolder + "\\" + ConfigXmlFileName;
                if (File.Exists(xmlFileAndPath))
                {
                    ConfigXmlDocument = XDocument.Load(xmlFileAndPath);

                    // Validation runs after the XML is loaded but before any files are built, so
                    // validateZip can read ConfigXmlDocument but not CallarelFiles. Files are
                    // still built when it returns false.
                    IsValid = validateZip();

                    _logger.Trace("Creating CALLAREL Files from the Zip's files.");

                    //create an CALLAREL File for each file in the unpacked folder
                    _zippedFiles = Directory.GetFiles(UnpackedFolder).Where(f => !f.EndsWith(ConfigXmlFileName)).ToList();
                    // Directory.GetFiles is not recursive, so files in subfolders of the archive
                    // are ignored. The config XML was excluded above by its name suffix.
                    List<CallarelFileModel> files = new List<CallarelFileModel>();
                    foreach (string f in _zippedFiles)
                    {
                        // A null is added for a file that cannot be matched, so CallarelFiles can hold
                        // nulls.
                        CallarelFileModel callarelFile = getCallarelFileFromZipFile(f);
                        files.Add(callarelFile);
                    }
                    CallarelFiles = files;
                    if (IsValid)
                        _logger.Info(ZipType.ToString() + " file unpacked and found to be valid for processing.");
                    else
                        _logger.Error(ZipType.ToString() + " file unpacked but is invalid and can't be processed.");
                }
                else
                {
                    // Without a config XML no files are read, and CallarelFiles stays unset.
                    _logger.Info("No Configuration XML found in file.  " + ZipType.ToString() + " file is not valid.");
                    IsValid = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered while unpacking the " + ZipType.ToString() + " file.");
                IsValid = false;
            }
        }

        protected CallarelFileModel getCallarelFileFromZipFile(string filePathAndName)
        {
            FileInfo fileInfo = new FileInfo(filePathAndName);
            byte[] fileData;
            byte[] thumbnailData;

            try
            {
                // This call replaces fileInfo with one built from the same path. It throws for
                // oversize files, which the catch below turns into a null result.
                GetDataFromDiskFile(filePathAndName, _logger, out fileInfo, out fileData, out thumbnailData);
                _logger.Trace("Getting Name and ID for zipped file {0}.", fileInfo.Name);

                Guid callarelFileId = Guid.Empty;
                string callarelFileName = "";
                XElement callarelFileElem = null;
                // Pre-version-5 names are "CalibrationFile_<physical device ID>.ext" or
                // "<prefix>_<FileID>.ext". Current names are "<callarel_file_id>.ext".
                if (this.IsPreVersion5ZipShip)
                {
                    // The base-name length of 52 is the 16-character prefix plus a 36-character
                    // device ID, the length of a hyphenated GUID string. That ID is then matched
                    // case-insensitively against PhysicalDeviceID attributes.
                    if (fileInfo.Name.StartsWith("CalibrationFile_") && fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(".")).Length == 52)
                    {
                        string physDeviceID = fileInfo.Name.Substring(16, fileInfo.Name.LastIndexOf(".") - 16);
                        callarelFileElem = ConfigXmlDocument.Root.Descendants("PhysicalDevice").First(e => e.Attribute("PhysicalDeviceID").Value.Equals(physDeviceID, StringComparison.CurrentCultureIgnoreCase)).Element("DeviceCalibrationFile").Element("CALLARELFile");
                    }
                    else
                    {
                        // Takes the text between the last underscore and the last dot. With no
                        // underscore, LastIndexOf gives -1 and the whole base name is used.
                        int startIndex = fileInfo.Name.LastIndexOf("_") + 1;
                        string callarelFileID = fileInfo.Name.Substring(startIndex, fileInfo.Name.LastIndexOf(".") - startIndex);
                        // First throws when no element matches, so an unmatched file reaches the
                        // catch and yields null.
                        callarelFileElem = ConfigXmlDocument.Descendants("CALLARELFile").First(e => e.Attribute("FileID").Value.Equals(callarelFileID, StringComparison.CurrentCultureIgnoreCase));
                    }
                    if (callarelFileElem != null)
                    {
                        callarelFileId = Guid.Parse(callarelFileElem.Attribute("FileID").Value);
                        callarelFileName = callarelFileElem.Element("FileName").Value;
                    }
                }
                else
                {
                    // Takes the text before the first dot. A name with no dot makes IndexOf return
                    // -1 and Substring throw, which also ends in a null result.
                    string callarelFileID = fileInfo.Name.Substring(0, fileInfo.Name.IndexOf("."));
                    callarelFileElem = ConfigXmlDocument.Descendants("callarel_file").First(e => e.Attribute("callarel_file_id").Value.Equals(callarelFileID, StringComparison.CurrentCultureIgnoreCase));
                    if (callarelFileElem != null)
                    {
                        callarelFileId = Guid.Parse(callarelFileElem.Attribute("callarel_file_id").Value);
                        callarelFileName = callarelFileElem.Element("file_name").Value;
                    }
                }

                // An empty ID or file name counts as no match, so the caller gets null rather than
                // a partly filled model.
                if (callarelFileId == Guid.Empty || callarelFileName == "")
                {
                    _logger.Info("Could not get ID or Name for unzipped file {0}.  No CallarelFileModel will be created.", fileInfo.Name);
                    return null;
                }

                //fsdb files ARE NOT in the archive_file store, so dont' try to add them
                bool loadToArchiveStore = (this is ZipFsdbPush || this is ZipFsdbPull) ? false : true;

                // FileSize fits in an int because GetDataFromDiskFile already rejected larger
                // files. ThumbnailSize is null rather than zero when no thumbnail was made.
                var callarelFile = new CallarelFileModel
                {
                    CallarelFileID = callarelFileId,
                    FileName = callarelFileName,
                    FileData = fileData,
                    FileSize = (int)fileInfo.Length,
                    Sha1Hash = ReferenceModel.GetSha1Hash(fileData),
                    ThumbnailData = thumbnailData,
                    ThumbnailSize = (thumbnailData == null || thumbnailData.Length == 0) ? new int?() : thumbnailData.Length,
                    FileStore = loadToArchiveStore ? CallarelFileStore.Archive : CallarelFileStore.None
                };
                _logger.Trace("CallarelFileModel created for zipped file {0}.", fileInfo.Name);
                return callarelFile;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting ID and Name from unzipped file {0}.  No CallarelFileModel will be created.", fileInfo.Name);
                return null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Removes whatever createZipArchive or unpackZipFile left in the temp folder.
                    if (Directory.Exists(UnpackedFolder))
                    {
                        Directory.Delete(UnpackedFolder, true);

                    }
                    // A zip loaded through LoadZip is deleted here, since only createZipArchive
                    // sets _persistZipArchiveFile.
                    if (!this._persistZipArchiveFile && File.Exists(ZipArchiveFile))
                    {
                        File.Delete(ZipArchiveFile);
                    }
                }
            }

            // Marked as disposed on every call, so later calls do nothing.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
