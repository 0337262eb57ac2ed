/*
 * Builds and imports FSDB push packages, whose config file is FsdbPushConfig.xml under an
 * fsdb_push_sync root. Here the server check is on import instead of creation: any machine may
 * create a push package, but only a registered shore server may import one. As with pull, a
 * missing archive-store file becomes FsdbSyncFileMissingException, here tagged Push.
 */
using System;
using System.IO;
using System.Xml.Linq;

using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigZip;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;

namespace CALLAREL.ConfigZip
{
    public class ZipFsdbPush : ZipFsdbSync
    {
        public ZipFsdbPush(ICallarelFileRepository fileRepo) : base(ZipArchiveType.FsdbPush, fileRepo)
        {
            _rootElementName = "fsdb_push_sync";
        }

        public string SyncSource
        {
            // Needs a loaded config XML whose root carries sync_source; otherwise reading it
            // throws.
            get { return ConfigXmlDocument.Root.Attribute("sync_source").Value; }
        }

        public string CreateFsdbPushArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease)
        {
            string zipFile = "";
            try
            {
                zipFile = createZipArchive(configRelease, previousConfigRelease);
            }
            catch (CallarelFileException sfex)
            {
                // The failing file ID stays in the inner exception's message.
                // previousConfigRelease may be null, in which case no previous release ID is
                // passed on.
                var exFileMissing = new FsdbSyncFileMissingException("Cannot create Push Archive file.  File not found in database.", "Push", configRelease.XmlReleaseID, previousConfigRelease?.XmlReleaseID, sfex);
                throw exFileMissing;
            }
            return zipFile;
        }

        public bool ImportFsdbPush(string fsdbPushToImport, callarelEntities context)
        {
            string machNameUpper = getCallarelShoreServerSiteName();
            if (!isRegisteredFsdbSyncServer(machNameUpper))
            {
                var exConfig = new FsdbSyncConfigurationException("This machine " + machNameUpper + " is not a registered CALLAREL Shore Server and cannot import FSDB Push files.");
                _logger.Error(exConfig, "FSDB Push file import failed.");
                throw exConfig;
            }

            return doFsdbSyncImport(context, fsdbPushToImport);
        }

        protected override XElement getConfigXmlRoot(ConfigurationReleaseModel configRelease)
        {
            XElement xml = new XElement(_rootElementName,
                new XAttribute("ship_id", configRelease.ShipID),
                new XAttribute("sync_source", Environment.MachineName)
                );
            return xml;
        }
    }
}
