/*
 * Shared base for FSDB Push and FSDB Pull zip archives. When building an archive, it writes
 * release metadata, the device configuration and any delta under a root element supplied by the
 * subclass, and packs only files the previous release lacked. When importing, it loads the zip,
 * checks it, checks that the sending machine is registered and that the release follows on from
 * the database's latest earlier release for the ship, then stores the files and the release. Files
 * newly stored by a failed import are removed again. The XML-reading properties re-read
 * ConfigXmlDocument on each access, so they only make sense once an archive has been loaded or
 * built.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.ServerVerification;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace CALLAREL.ConfigZip
{
    /// <summary>
    /// Base class for the FSDB Push and FSDB Pull zip archives.
    /// </summary>
    public abstract class ZipFsdbSync : ZipBase
    {
        /// <summary>
        /// Upper limit for a sync file, 536870912 bytes (512 MiB). FsdbSyncFileSizeOk rejects only
        /// files strictly larger, so a file of exactly this size passes.
        /// </summary>
        private static readonly long _maxFsdbSyncFileSize = 536870912L;

        /// <summary>
        /// validateZip marks the archive invalid unless the loaded root element's name equals this
        /// value, so a subclass needs to set it before validation runs.
        /// </summary>
        protected string _rootElementName;

        /// <summary>
        /// The subclass supplies the bare root element; getZipConfigXml then appends
        /// config_release, the device configuration and any delta under it.
        /// </summary>
        protected abstract XElement getConfigXmlRoot(ConfigurationReleaseModel configRelease);

        /// <summary>
        /// Ties the archive type to the concrete subclass and derives SyncType from it. For
        /// example, a ZipFsdbPull built with FsdbPush throws, and ZipShip or any other type
        /// reaching the default branch throws as well.
        /// </summary>
        public ZipFsdbSync(ZipArchiveType zipType, ICallarelFileRepository fileRepo) : base(zipType, fileRepo)
        {
            switch (zipType)
            {
                case ZipArchiveType.FsdbPush:
                    if (!(this is ZipFsdbPush))
                        throw new ArgumentException($"Developer error: {zipType} sent as the zipType to a {GetType().Name}.");
                    SyncType = FsdbSyncType.Push;
                    break;
                case ZipArchiveType.FsdbPull:
                    if (!(this is ZipFsdbPull))
                        throw new ArgumentException($"Developer error: {zipType} sent as the zipType to a {GetType().Name}.");
                    SyncType = FsdbSyncType.Pull;
                    break;
                default:
                    throw new ArgumentException($"The sent zipType argument {zipType} is not an FSDB Sync type.");
            }
        }

        /// <summary>
        /// The FSDB server name, from the zip file.
        /// </summary>
        public string FsdbServer => ConfigXmlDocument.Root.Attribute("fsdb_server").Value;

        /// <summary>
        /// Assigned only in the constructor, so it always agrees with ZipType.
        /// </summary>
        public FsdbSyncType SyncType { get; private set; }

        /// <summary>
        /// The ship ID from the zip file, or -1 if it is missing or not a number.
        /// </summary>
        public int ShipID
        {
            get
            {
                // The null-conditional only covers a missing document, which gives -1. A ship_id
                // of "12" gives 12, while "abc" or no attribute gives -1.
                var shipIdAttribute = ConfigXmlDocument?.Root.Attribute("ship_id");
                if (shipIdAttribute == null)
                    return -1;

                int shipID;
                if (int.TryParse(shipIdAttribute.Value, out shipID))
                    return shipID;
                return -1;
            }
        }

        public ReleaseStub SyncRelease
        {
            get
            {
                // Builds a new stub from the XML on every read. Both
                // config_release/@xml_release_id and release_timestamp must be present, because
                // .Value is read on them directly. If a value does not parse, Guid.Empty or
                // DateTime.MinValue is kept instead.
                var releaseIdAttribute = ConfigXmlDocument?.Root.Element("config_release")?.Attribute("xml_release_id");
                Guid xmlReleaseID;
                Guid.TryParse(releaseIdAttribute.Value, out xmlReleaseID);
                var releaseTimestampElement = ConfigXmlDocument?.Root.Element("config_release")?.Element("release_timestamp");
                DateTime releaseTimestamp;
                DateTime.TryParse(releaseTimestampElement.Value, out releaseTimestamp);
                // The parsed timestamp is converted to UTC, so a value without an offset is
                // treated as local time before conversion.
                return new ReleaseStub { XmlReleaseID = xmlReleaseID, ReleaseTimestamp = releaseTimestamp.ToUniversalTime() };
            }
        }

        public Guid? PreviousXmlReleaseID
        {
            get
            {
                // Stays null when configuration_delta or its starting_release_id is missing, empty
                // or not a GUID; only a parsed GUID is returned.
                Guid? previousXmlReleaseID = null;
                var startingReleaseAttribute = ConfigXmlDocument?.Root.Element("configuration_delta")?.Attribute("starting_release_id");
                Guid startingReleaseID;
                if (startingReleaseAttribute != null && !string.IsNullOrEmpty(startingReleaseAttribute.Value) && Guid.TryParse(startingReleaseAttribute.Value, out startingReleaseID))
                {
                    previousXmlReleaseID = startingReleaseID;
                }
                return previousXmlReleaseID;
            }
        }

        /// <summary>
        /// Checks the site against the registered Shore servers. A missing configuration section is
        /// rethrown as FsdbSyncConfigurationException, and any other exception from Verify passes
        /// through unchanged.
        /// </summary>
        protected bool isRegisteredFsdbSyncServer(string siteName)
        {
            bool retVal = false;
            try
            {
                retVal = Verify.IsRegisteredCallarelShoreServer(siteName);
            }
            catch (ConfigSectionMissingException)
            {
                throw new FsdbSyncConfigurationException("Required configuration section \"validCallarelServer\" not found, cannot determine if machine is a registered FSDB Sync Shore server.");
            }
            return retVal;
        }

        /// <summary>
        /// Static counterpart for the sending side: checks that the machine is a registered
        /// deployed server, translating a missing configuration section the same way.
        /// </summary>
        public static bool IsRegisteredFsdbSyncSource(string machineName)
        {
            bool retVal = false;
            try
            {
                retVal = Verify.IsRegisteredDeployedCallarelServer(machineName);
            }
            catch (ConfigSectionMissingException)
            {
                throw new FsdbSyncConfigurationException("Required configuration section \"validCallarelServer\" not found, cannot determine if machine is a registered deployed CALLAREL server valid for FSDB Sync.");
            }
            return retVal;
        }

        public static bool FsdbSyncFileSizeOk(string fsdbSyncFile, out string errorMessage)
        {
            // FileInfo.Length throws FileNotFoundException when the path does not exist, so
            // callers need an existing file.
            var fileInfo = new FileInfo(fsdbSyncFile);
            errorMessage = "";
            if (fileInfo.Length > _maxFsdbSyncFileSize)
            {
                errorMessage = string.Format("The FSDB Sync file {0} is {1} bytes, which is larger than the max allowable {2} bytes.  The file cannot be synced.", fsdbSyncFile, fileInfo.Length, _maxFsdbSyncFileSize);
                return false;
            }
            return true;
        }

        protected override XDocument getZipConfigXml(ConfigurationReleaseModel configRelease)
        {
            var zipConfigXml = new XDocument();
            // Child order under the root is config_release, then the device configuration, then
            // the delta if there is one. doFsdbSyncImport and validateZip read these same element
            // names back. The XElement copy constructor is used so the release's own documents are
            // not re-parented.
            var root = getConfigXmlRoot(configRelease);
            var configReleaseElement = new XElement("config_release",
                new XAttribute("xml_release_id", configRelease.XmlReleaseID),
                new XElement("release_timestamp", XmlHelpers.GetXmlDateTimeString(configRelease.ReleaseTimestamp)),
                new XElement("released_by_user", configRelease.ReleasedByUser),
                new XElement("release_description", configRelease.ReleaseDescription),
                new XElement("acq_machine_name", configRelease.AcqMachineName),
                new XElement("config_xml_schema_def_id", configRelease.XmlSchemaDefinition.ID));
            root.Add(configReleaseElement);
            root.Add(new XElement(configRelease.DeviceConfigurationXml.Root));
            if (configRelease.ReleaseDeltaXml != null)
            {
                root.Add(new XElement(configRelease.ReleaseDeltaXml.Root));
            }
            zipConfigXml.Add(root);
            return zipConfigXml;
        }

        protected override HashSet<Guid> getFileIDsForArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease)
        {
            // The previous release's ID is logged as "NULL" when there is none, which is the case
            // where every file gets packed.
            string previousReleaseForLog = (previousConfigRelease == null ? "NULL" : previousConfigRelease.XmlReleaseID.ToString("D"));
            _logger.Info($"Getting file IDs for FSDB {SyncType} archive.  Release: {configRelease.XmlReleaseID.ToString("D")}, Previous Release: {previousReleaseForLog}.");

            HashSet<Guid> fileIDsForArchive = new HashSet<Guid>();
            // Packs only files whose callarel_file_id is not found among the previous release's
            // callarel_file elements. For example, current files A, B and C with previous files A
            // and C give {B}. With no previous release, all of A, B and C are packed. IDs are
            // compared as attribute strings.
            foreach (var fileElement in configRelease.DeviceConfigurationXml.Descendants("callarel_file"))
            {
                var fileid = fileElement.Attribute("callarel_file_id").Value;
                var fileName = fileElement.Element("file_name").Value;
                _logger.Trace($"Handling file {fileName} ({fileid}) in release {configRelease.XmlReleaseID}.");
                var previousConfigReleaseCallarelFile = previousConfigRelease == null
                    ? null
                    : previousConfigRelease.DeviceConfigurationXml.Descendants("callarel_file").FirstOrDefault(e => e.Attribute("callarel_file_id").Value == fileid);
                var containsString = (previousConfigReleaseCallarelFile == null ? " not" : "");
                _logger.Info($"File {fileName} ({fileid}){containsString} found in previous release.");
                if (previousConfigReleaseCallarelFile != null)
                {
                    continue;
                }
                _logger.Info($"Adding {fileid} to the FSDB {SyncType} archive.");
                // Guid.Parse throws on an ID that is not a GUID. The HashSet stores an ID listed
                // twice only once.
                fileIDsForArchive.Add(Guid.Parse(fileid));
            }

            return fileIDsForArchive;
        }

        protected override bool validateZip()
        {
            // Starts valid and clears the flag for each failed check. Most checks carry on so that
            // every problem gets logged, but a bad or unknown ship ID returns at once because the
            // later checks need the ship.
            IsValid = true;
            if (ConfigXmlDocument.Root.Name.ToString() != _rootElementName)
            {
                _logger.Info($"{ZipType} file's Configuration XML is not valid.");
                IsValid = false;
            }

            var shipIdAttribute = ConfigXmlDocument.Root.Attribute("ship_id");
            int shipID;
            if (shipIdAttribute == null || !int.TryParse(shipIdAttribute.Value, out shipID))
            {
                _logger.Info($"{ZipType} file's Ship ID is not recognized.");
                IsValid = false;
                return false;
            }
            // The ship must exist in ReferenceModel's cached Ships dictionary; the indexer below
            // depends on this check.
            if (!ReferenceModel.Instance.Ships.ContainsKey(shipID))
            {
                _logger.Info($"{ZipType} file's Ship ID {shipID} is not found in the FSDB.");
                IsValid = false;
                return false;
            }

            var ship = ReferenceModel.Instance.Ships[shipID];
            // The device_configuration element is copied into its own document so it can be
            // validated on its own and its ship_code compared.
            var deviceConfigurationXml = new XDocument(ConfigXmlDocument.Root.Element("device_configuration"));
            bool isPreVersion5;
            if (!ConfigXmlUtilities.IsValidConfigurationXml(deviceConfigurationXml, false, _logger, out isPreVersion5))
            {
                _logger.Info($"{ZipType} file's Device Configuration XML is not valid.");
                IsValid = false;
            }

            // Catches a zip whose ship_id and embedded configuration disagree. For example,
            // ship_id 12 maps to code "ABC", but the configuration says "XYZ", so the archive is
            // invalid.
            var includedShipCode = deviceConfigurationXml.Root.Attribute("ship_code").Value;
            if (includedShipCode != ship.ShipCode)
            {
                _logger.Info($"{ZipType} file's Ship ID {shipID} maps to ship with code {ship.ShipCode}, which does not match the included Device Configuration XML's ship code {includedShipCode}.");
                IsValid = false;
            }

            // Only checks that the release ID attribute is present; it does not check that it
            // parses as a GUID.
            if (ConfigXmlDocument.Root.Element("config_release")?.Attribute("xml_release_id")?.Value == null)
            {
                _logger.Info($"{ZipType} file's configuration release is not valid.");
                IsValid = false;
            }

            var deltaElement = ConfigXmlDocument.Root.Element("configuration_delta");
            // PreviousXmlReleaseID has a value only when starting_release_id parsed, so in
            // practice this requires ending_release_id whenever a valid starting ID is given.
            if (PreviousXmlReleaseID.HasValue
                && (deltaElement?.Attribute("starting_release_id")?.Value == null || deltaElement?.Attribute("ending_release_id")?.Value == null))
            {
                _logger.Info($"{ZipType} file's configuration delta is not valid.");
                IsValid = false;
            }

            return IsValid;
        }

        /// <summary>
        /// Loads and validates the FSDB Sync file, then imports its CALLAREL Files and configuration release into the database.
        /// Files added to the archive are removed again if the import fails.
        /// </summary>
        /// <returns>True when the release is imported or already present.</returns>
        protected bool doFsdbSyncImport(callarelEntities context, string fsdbSyncToImport)
        {
            _logger.Trace($"Unpacking the {ZipType} file.");
            // Must come first, because the IsValid check and every XML-reading property below
            // depend on the loaded archive.
            LoadZip(fsdbSyncToImport);

            if (!IsValid)
            {
                var invalidMessage = $"{ZipType} file is invalid and cannot be imported.";
                var invalidException = new FsdbSyncFileCorruptedException(invalidMessage);
                _logger.Error(invalidException, invalidMessage);
                throw invalidException;
            }

            // Checks the origin of the file. A Push must come from a registered deployed server
            // named in SyncSource, and a Pull must name a registered Shore server in fsdb_server.
            // Any other type is treated as a corrupted file.
            switch (ZipType)
            {
                case ZipArchiveType.FsdbPush:
                    // Reads the current HTTP request's host, so a Push import runs within a web
                    // request. The site name is only used in the error message.
                    var siteName = getCallarelShoreServerSiteName();
                    if (!IsRegisteredFsdbSyncSource((this as ZipFsdbPush).SyncSource))
                    {
                        var pushException = new FsdbSyncConfigurationException($"The FSDB Push source machine {(this as ZipFsdbPush).SyncSource} is not a registered Deployed CALLAREL Server for this CALLAREL Shore Server {siteName}.");
                        _logger.Error(pushException, "FSDB Push file import failed.");
                        throw pushException;
                    }
                    break;
                case ZipArchiveType.FsdbPull:
                    if (!isRegisteredFsdbSyncServer(FsdbServer))
                    {
                        var pullException = new FsdbSyncConfigurationException($"The CALLAREL Shore Server that the FSDB Pull file came from {FsdbServer} is not registered as Shore Server on this machine {Environment.MachineName}.");
                        _logger.Error(pullException, "FSDB Pull file import failed.");
                        throw pullException;
                    }
                    break;
                default:
                    var unknownTypeException = new FsdbSyncFileCorruptedException($"ZipArchiveType {ZipType} is unknown.");
                    _logger.Error(unknownTypeException, "FSDB Sync file corrupted.");
                    throw unknownTypeException;
            }

            // Records only files this import newly stored, so the catch block can remove them
            // without touching files that already existed.
            var addedFileIDs = new List<Guid>();
            try
            {
                // Finds the latest release for the same ship with a timestamp strictly earlier
                // than the incoming one. This is what the zip's starting release must match.
                var previousDbRelease = context.configuration_xml_release
                    .Where(r => r.ship_id == ShipID)
                    .OrderByDescending(r => r.release_timestamp)
                    .FirstOrDefault(r => r.release_timestamp < SyncRelease.ReleaseTimestamp);
                Guid? previousDbReleaseID = previousDbRelease?.xml_release_id;
                var databaseName = ZipType == ZipArchiveType.FsdbPush ? "FSDB" : "CALLAREL";

                // Importing a release already in the database succeeds at once and stores nothing,
                // so repeated imports of the same file are harmless.
                if (context.configuration_xml_release.Find(SyncRelease.XmlReleaseID) != null)
                {
                    _logger.Warn($"The sent {ZipType} XmlReleaseID {SyncRelease.XmlReleaseID} is for a release that is already in the {databaseName} database.");
                    return true;
                }

                // A missing local predecessor combined with a starting ID in the zip is tolerated
                // and only logged. Every other mismatch throws. For example, a database
                // predecessor X with zip start X passes, both absent passes, and a database
                // predecessor X with no zip start, or with zip start Y, throws
                // FsdbSyncOutOfOrderException. That exception goes through the catch below while
                // addedFileIDs is still empty.
                if (!previousDbReleaseID.HasValue && PreviousXmlReleaseID.HasValue)
                {
                    if (PreviousXmlReleaseID != Guid.Empty)
                        _logger.Warn($"The {ZipType} has a non-empty starting release XmlReleaseID {PreviousXmlReleaseID} but the database being imported into ({databaseName}) has no chronologically previous release for ship {ShipID}.  Data will be imported, but some CALLAREL Files referenced in the configuration may not be included in the zip.");
                }
                else if (previousDbReleaseID != PreviousXmlReleaseID)
                {
                    var outOfOrderMessage = $"The starting release in the {ZipType} XmlReleaseID {PreviousXmlReleaseID} does not match the chronologically previous release {previousDbReleaseID} for ship {ShipID} in the {databaseName} database.";
                    var outOfOrderException = new FsdbSyncOutOfOrderException(outOfOrderMessage, SyncType.ToString(), SyncRelease.XmlReleaseID, PreviousXmlReleaseID);
                    _logger.Error(outOfOrderException, $"{ZipType} file import failed.");
                    throw outOfOrderException;
                }

                _logger.Trace("Adding CALLAREL Files to the Archive File Store.");
                foreach (var callarelFile in CallarelFiles)
                {
                    // The ID is captured before AddOrGet, because a matching stored file replaces
                    // callarelFile's ID, name, size and hash. The original ID is still needed to
                    // find the XML elements to rewrite.
                    var originalFileID = callarelFile.CallarelFileID;
                    config_release_file_archive fileArchive;
                    var addResult = _fileRepository.AddOrGet(callarelFile, out fileArchive, context);
                    if (addResult == AddOrGetResult.FileIsNew)
                    {
                        addedFileIDs.Add(callarelFile.CallarelFileID);
                    }
                    if (addResult == AddOrGetResult.ExstgFileFound)
                    {
                        _logger.Trace($"Matching file found for CallarelFileID {originalFileID} in the {ZipType} Zip.  Matching file's CallarelFileID is {callarelFile.CallarelFileID}");
                        // Points each reference in the loaded XML at the stored file. The release
                        // saved below is built from this rewritten XML, so its configuration names
                        // files that exist in the archive store.
                        foreach (var fileElement in ConfigXmlDocument.Descendants("callarel_file").Where(f => Guid.Parse(f.Attribute("callarel_file_id").Value) == originalFileID))
                        {
                            fileElement.SetAttributeValue("callarel_file_id", callarelFile.CallarelFileID);
                            fileElement.SetElementValue("file_name", callarelFile.FileName);
                            fileElement.SetElementValue("file_size", callarelFile.FileSize);
                            fileElement.SetElementValue("sha1_hash", callarelFile.Sha1Hash);
                        }
                    }
                }
                // Saves the files before the release is built. If a later step fails, the catch
                // block has to delete these saved rows.
                context.SaveChanges();

                _logger.Info($"Creating a new configuration release {SyncRelease.XmlReleaseID} from the {ZipType} file for ship {ShipID}.");
                var configReleaseElement = ConfigXmlDocument.Root.Element("config_release");
                // When config_xml_schema_def_id is missing or empty, schema definition 2 is used.
                // A value that is not a number, or one unknown to ConfigXmlSchemaDefinitions,
                // throws and triggers the cleanup.
                var schemaDefID = string.IsNullOrEmpty(configReleaseElement.Element("config_xml_schema_def_id")?.Value)
                    ? 2
                    : int.Parse(configReleaseElement.Element("config_xml_schema_def_id").Value);

                var importedRelease = new ConfigurationReleaseModel
                {
                    XmlReleaseID = SyncRelease.XmlReleaseID,
                    ShipID = ShipID,
                    ReleaseDescription = configReleaseElement.Element("release_description")?.Value,
                    ReleaseTimestamp = XmlHelpers.ParseXmlDateTimeString(configReleaseElement.Element("release_timestamp").Value),
                    ReleasedByUser = configReleaseElement.Element("released_by_user")?.Value,
                    DeviceConfigurationXml = new XDocument(ConfigXmlDocument.Root.Element("device_configuration")),
                    AcqMachineName = configReleaseElement.Element("acq_machine_name")?.Value,
                    ReleaseDeltaXml = ConfigXmlDocument.Root.Element("configuration_delta") == null ? null : new XDocument(ConfigXmlDocument.Root.Element("configuration_delta")),
                    XmlSchemaDefinition = ReferenceModel.Instance.ConfigXmlSchemaDefinitions[schemaDefID]
                };

                _logger.Trace("Saving the new imported Configuration Release for ship {0}.", ShipID);
                // Maps the model to the database entity, storing the configuration and delta as
                // XML text; a null delta is stored as null.
                var dbRelease = new configuration_xml_release
                {
                    xml_release_id = importedRelease.XmlReleaseID,
                    ship_id = importedRelease.ShipID,
                    release_timestamp = importedRelease.ReleaseTimestamp,
                    released_by_user = importedRelease.ReleasedByUser,
                    release_description = importedRelease.ReleaseDescription,
                    configuration_xml = importedRelease.DeviceConfigurationXml.ToString(),
                    acq_machine_name = importedRelease.AcqMachineName,
                    release_delta_xml = importedRelease.ReleaseDeltaXml == null ? null : importedRelease.ReleaseDeltaXml.ToString(),
                    config_xml_schema_def_id = importedRelease.XmlSchemaDefinition.ID
                };
                context.Set<configuration_xml_release>().Add(dbRelease);
                context.SaveChanges();
            }
            catch (Exception ex)
            {
                // Rollback for newly stored files. Each file is handled in its own try, so one
                // failure does not stop the others. A file_data row, and its thumbnail when there
                // is one, is deleted only if no other archive entry references it. All deletions
                // are saved together, a failed save is only logged, and the original exception is
                // rethrown in every case.
                _logger.Error(ex, $"Error encountered during an {ZipType} file import.");
                if (addedFileIDs.Count > 0)
                {
                    _logger.Info("Cleaning up files from the archive.");
                    foreach (var fileID in addedFileIDs)
                    {
                        try
                        {
                            var fileArchive = context.config_release_file_archive.Find(fileID);
                            if (fileArchive == null)
                                continue;

                            var fileData = context.file_data.Find(fileArchive.archive_file_data_sha1_hash);
                            if (!_fileRepository.FileDataHasOtherReferences(fileData, fileArchive, context))
                            {
                                context.Entry(fileData).State = EntityState.Deleted;
                            }
                            if (fileArchive.archive_thumbnail_data_sha1_hash != null)
                            {
                                var thumbnailData = context.file_data.Find(fileArchive.archive_thumbnail_data_sha1_hash);
                                if (!_fileRepository.FileDataHasOtherReferences(thumbnailData, fileArchive, context))
                                {
                                    context.Entry(thumbnailData).State = EntityState.Deleted;
                                }
                            }
                            context.Entry(fileArchive).State = EntityState.Deleted;
                        }
                        catch (Exception cleanupEx)
                        {
                            _logger.Error(cleanupEx, "Error removing archived CallarelFile FileID: {0}.", fileID);
                        }
                    }
                    try
                    {
                        context.SaveChanges();
                    }
                    catch (Exception saveEx)
                    {
                        _logger.Error(saveEx, "Error cleaning up files from the archive.");
                    }
                }
                throw ex;
            }

            _logger.Info($"{ZipType} file import successful.");
            return true;
        }

        protected string getCallarelShoreServerSiteName()
        {
            // Keeps the first label of the request host, for example "alpha.beta.gamma" becomes
            // "alpha". A host without a dot is returned whole.
            var siteName = HttpContext.Current.Request.Url.Host;
            if (siteName.Contains("."))
                siteName = siteName.Substring(0, siteName.IndexOf("."));
            return siteName;
        }
    }
}
