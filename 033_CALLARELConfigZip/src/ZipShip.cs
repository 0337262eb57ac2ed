using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.FileRepository;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CALLAREL.ConfigZip
{
    public class ZipShip : ZipBase
    {
        /// <summary>
        /// The base class is told this is a Zip Ship archive, so the shared packing and loading
        /// steps take the Zip Ship paths.
        /// </summary>
        public ZipShip(ICallarelFileRepository fileRepo) : base(ZipArchiveType.ZipShip, fileRepo) { }

        /// <summary>
        /// Creates a Ship zip package.
        /// </summary>
        /// <param name="configRelease">The configuration release to be packed into the archive.</param>
        public string CreateZipShipArchive(ConfigurationReleaseModel configRelease)
        {
            // No previous release is passed, so every file referenced in the release goes into the
            // archive.
            return createZipArchive(configRelease, null);
        }

        protected override XDocument getZipConfigXml(ConfigurationReleaseModel configRelease)
        {
            // Current Zip Ships already have the XML within them in the final form.
            return configRelease.DeviceConfigurationXml; 
        }

        protected override HashSet<Guid> getFileIDsForArchive(ConfigurationReleaseModel configRelease, ConfigurationReleaseModel previousConfigRelease)
        {
            HashSet<Guid> fileIDsForArchive = new HashSet<Guid>();

            // Each callarel_file element needs a callarel_file_id holding a GUID, or this throws; the same
            // ID appearing twice is stored once.
            foreach (var el in configRelease.DeviceConfigurationXml.Descendants("callarel_file"))
            {
                fileIDsForArchive.Add(Guid.Parse(el.Attribute("callarel_file_id").Value));
            }

            return fileIDsForArchive;
        }

        protected override bool validateZip()
        {
            bool isPreVersion5 = false;
            // schema version check.  This can throw exceptions that should be self-explanatory, they're caught elsewhere.
            bool result = ConfigXmlUtilities.CheckConfigXmlForConversion(ConfigXmlDocument, false, _logger, out isPreVersion5);
            // The flag is set before the result is checked, so it reflects the loaded XML even
            // when conversion is refused.
            IsPreVersion5ZipShip = isPreVersion5;
            if (!result)
            {
                _logger.Info("Zip Ship file is not able to be converted to the current version.");
                IsValid = false;
                return IsValid;
            }
            IsValid = true;
            return IsValid;
        }
    }
}
