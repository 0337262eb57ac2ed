/*
 * Builds and imports FSDB pull packages, whose config file is FsdbPullConfig.xml and whose root
 * element is fsdb_pull_sync. Creating one is allowed only on a machine registered as a shore
 * server. A missing archive-store file is rethrown as FsdbSyncFileMissingException naming the Pull
 * direction, and importing is handed straight to the shared sync import.
 */
using System.IO;
using System.Xml.Linq;

using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ConfigZip;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;

namespace CALLAREL.ConfigZip
{
    public class ZipFsdbPull : ZipFsdbSync
    {
        public ZipFsdbPull(ICallarelFileRepository fileRepo) : base(ZipArchiveType.FsdbPull, fileRepo)
        {
            _rootElementName = "fsdb_pull_sync";
        }

        public string CreateFsdbPullArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease)
        {
            string machNameUpper = getCallarelShoreServerSiteName();
            if (!isRegisteredFsdbSyncServer(machNameUpper))
            {
                var exConfig = new FsdbSyncConfigurationException("This machine " + machNameUpper + " is not a registered CALLAREL Shore Server and cannot create FSDB Pull files.");
                _logger.Error(exConfig, "FSDB Pull file creation failed.");
                throw exConfig;
            }

            string zipFile = "";
            try
            {
                zipFile = createZipArchive(configRelease, previousConfigRelease);
            }
            catch (CallarelFileException sfex)
            {
                // previousConfigRelease may be null, in which case no previous release ID is
                // passed on. The original exception is kept as the inner exception.
                var exFileMissing = new FsdbSyncFileMissingException("Cannot create Pull Archive file.  File not found in database.", "Pull", configRelease.XmlReleaseID, previousConfigRelease?.XmlReleaseID, sfex);
                throw exFileMissing;
            }

            return zipFile;
        }

        public bool ImportFsdbPull(string fsdbPullToImport, callarelEntities context)
        {
            return doFsdbSyncImport(context, fsdbPullToImport);
        }

        /// <summary>
        /// The root records the ship and the shore server site name that created the package.
        /// </summary>
        protected override XElement getConfigXmlRoot(ConfigurationReleaseModel configRelease)
        {
            string shoreServer = getCallarelShoreServerSiteName();
            XElement xml = new XElement(_rootElementName,
                new XAttribute("ship_id", configRelease.ShipID),
                new XAttribute("fsdb_server", shoreServer)
                );
            return xml;
        }
    }
}
