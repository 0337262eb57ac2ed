/*
 * Answers a deployed client's sync requests for one ship's configuration releases, each request
 * opening its own callarelEntities context. GetStatus checks the client and ship, then compares
 * the client's deployed release list with the releases stored for that ship and fills in what to
 * push and what to pull. ImportFsdbPush passes a pushed archive to ZipFsdbPush. GetFsdbPull checks
 * that the client's idea of the previous release matches before ZipFsdbPull builds a pull archive.
 * Each method catches its own exceptions and reports them as Success false, adding the exception
 * type name and message where a FsdbSyncFatalException is caught.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ConfigZip;
using CALLAREL.Exceptions;
using CALLAREL.FileRepository;
using CALLAREL.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALLAREL.FsdbSyncServer
{
    public class FsdbSyncServer
    {
        /// <summary>
        /// Used only to set, test and clear the per-ship sync conflict record in GetStatus.
        /// </summary>
        private readonly IDeviceConfigurationRepository _configRepository;
        /// <summary>
        /// Handed to the ZipFsdbPush and ZipFsdbPull helpers, which read and write the archive
        /// files.
        /// </summary>
        private readonly ICallarelFileRepository _fileRepository;
        protected Logger _logger = LogManager.GetCurrentClassLogger();

        public FsdbSyncServer(IDeviceConfigurationRepository configRepository, ICallarelFileRepository fileRepository)
        {
            _configRepository = configRepository;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Fills in and returns the same clientState object. Success starts true and both lists
        /// start empty, so an early failure still returns non-null lists.
        /// </summary>
        public FsdbSyncState GetStatus(FsdbSyncState clientState)
        {
            List<ReleaseStub> fsdbReleasesToPull;
            List<ReleaseStub> fsdbReleasesToPush;

            clientState.ReleasesToPush = new List<ReleaseStub>();
            clientState.ReleasesToPull = new List<ReleaseStub>();
            clientState.Success = true;

            try
            {
                // Checked before any database access. An unregistered client throws here, and one
                // of the catch blocks below turns that into Success false for the caller.
                clientState.IsValidClient = ZipFsdbSync.IsRegisteredFsdbSyncSource(clientState.ClientMachineName);

                if (!clientState.IsValidClient)
                {
                    FsdbSyncConfigurationException ex = new FsdbSyncConfigurationException("This client machine " + clientState.ClientMachineName + " is not a registered Deployed CALLAREL Server and cannot sync with Shore Web FSDB.");
                    ShipSpecificLogger.Log(ex, "Client " + clientState.ClientMachineName + " called FsdbSyncServer.GetStatus but the client is not a registered Deployed CALLAREL Server and cannot sync with Shore Web FSDB.", clientState.ShipID, LogLevel.Error, _logger);
                    throw ex;
                }

                // Puts deployed timestamps into UTC so they can be compared with the stored ones
                // below. A Local 10:00 at UTC+2 becomes 08:00 UTC. A null list stays null.
                clientState.DeployedReleases = clientState.DeployedReleases?.Select(r => new ReleaseStub { XmlReleaseID = r.XmlReleaseID, ReleaseTimestamp = r.ReleaseTimestamp.ToUniversalTime() }).ToList();

                fsdbReleasesToPull = new List<ReleaseStub>();
                fsdbReleasesToPush = new List<ReleaseStub>();

                using (callarelEntities callarelEntities = new callarelEntities())
                {
                    // An unknown ship id aborts the whole status check before any releases are
                    // read.
                    var ship = callarelEntities.ship.FirstOrDefault(s => s.ship_id == clientState.ShipID);
                    if (ship == null)
                    {
                        FsdbSyncConfigurationException ex = new FsdbSyncConfigurationException(String.Format("The sent ship id {0} is not found in the FSDB.", clientState.ShipID));
                        ShipSpecificLogger.Log(ex, String.Format("Client {0} called FsdbSyncServer.GetStatus with ship id {1} which is not in the ship table.", clientState.ClientMachineName, clientState.ShipID), clientState.ShipID, LogLevel.Error, _logger);
                        throw ex;
                    }

                    // The client needs to know what additional releases the server has, which constitutes the FsdbReleases list.
                    List<ReleaseStub> fsdbReleases = new List<ReleaseStub>();
                    // Ordered oldest first, so FsdbReleases and ReleasesToPull keep timestamp
                    // order. Stored times are labelled UTC by SpecifyKind, not converted.
                    foreach (configuration_xml_release release in callarelEntities.configuration_xml_release.Where(fr => fr.ship_id == clientState.ShipID).OrderBy(r => r.release_timestamp))
                    {
                        fsdbReleases.Add(new ReleaseStub { XmlReleaseID = release.xml_release_id, ReleaseTimestamp = DateTime.SpecifyKind(release.release_timestamp, DateTimeKind.Utc) });
                    }
                    clientState.FsdbReleases = fsdbReleases;

                    XElement xelem = clientState.GetXml();
                    // The ship id is read back from the state's XML form. int.Parse throws if the
                    // attribute is missing or not numeric, which lands in the general catch.
                    int shipId = int.Parse(xelem.Attribute("ship_id").Value);

                    // The has_release_conflict flag will only be set on the second call to GetStatus, otherwise an exception is thrown.
                    // This check has to happen before we examine releases to determine if there is a conflict in release history.
                    bool hasReleaseConflict = xelem.Element("has_release_conflict").Value == "true";
                    if (hasReleaseConflict)
                    {
                        // Stores the client's state XML as the conflict record. It then returns
                        // with both release lists still empty, so nothing is pushed or pulled.
                        _configRepository.SetFsdbSyncConflict(xelem);

                        ShipSpecificLogger.Log(
                            $"There is a conflict between the deployed system and FSDB releases for ship {shipId}.",
                            shipId, LogLevel.Fatal, _logger);

                        string resultMessage = "There is a conflict between the deployed system and FSDB releases.";
                        clientState.Success = false;
                        // The type name is set by hand here because no exception is thrown on this
                        // path.
                        clientState.FatalExceptionType = "FsdbSyncReleaseConflictException";
                        clientState.FatalExceptionMessage = resultMessage;
                        clientState.ServerErrorMessage = resultMessage;
                        return clientState;
                    }

                    // If we get here and there is a fsdb_sync_conflict record, the conflict exception was sent to the client machine
                    // so it is now safe to clear that conflict.
                    if (_configRepository.HasFsdbSyncConflict(shipId))
                    {
                        // This runs on the next normal status call, because the conflicting call
                        // has already returned above.
                        _configRepository.ClearFsdbSyncConflict(shipId);
                    }

                    // The client needs to know what releases it has that does not exist in the server FSDB, which constitutes the FsdbReleasesToPush list.
                    var deployedReleases = clientState.DeployedReleases == null ? new List<ReleaseStub>() : clientState.DeployedReleases;
                    // The two lists form a two-way difference. With deployed {A,B} and stored
                    // {B,C}, A is pushed and C is pulled.
                    var releasesToPush = deployedReleases.Where(dr => !fsdbReleases.Contains(dr));
                    foreach (ReleaseStub r in releasesToPush)
                    {
                        fsdbReleasesToPush.Add(r);
                    }

                    // The client needs to know what releases the server has that does not exist in the client deployed database, which constitutes the FsdbReleasesToPull list.
                    var releasesToPull = fsdbReleases.Where(fr => !deployedReleases.Contains(fr));
                    foreach (ReleaseStub r in releasesToPull)
                    {
                        fsdbReleasesToPull.Add(r);
                    }
                }

                // Reached only when the block above completes. On any exception the empty lists
                // from the start remain.
                clientState.ReleasesToPull = fsdbReleasesToPull;
                clientState.ReleasesToPush = fsdbReleasesToPush;
            }
            catch (FsdbSyncFatalException fex)
            {
                clientState.Success = false;
                // The fatal type name and message let the client tell which sync failure happened.
                // This path does not log, because callers log before they throw.
                clientState.FatalExceptionType = fex.GetType().Name;
                clientState.FatalExceptionMessage = fex.Message;
                clientState.ServerErrorMessage = fex.Message;
            }
            catch (Exception ex)
            {
                clientState.Success = false;
                // For other errors FatalExceptionType and FatalExceptionMessage stay unset, and
                // only ServerErrorMessage carries the text.
                clientState.ServerErrorMessage = ex.Message;
                ShipSpecificLogger.Log(ex, "An error was encountered in GetStatus on the FSDB Server.", clientState.ShipID, LogLevel.Error, _logger);
            }

            return clientState;
        }

        /// <summary>
        /// The return value is whatever the importer reports. fsdbServerResult is always assigned,
        /// even when an exception is caught.
        /// </summary>
        public bool ImportFsdbPush(string fsdbPushFileToImport, out FsdbServerCallResult fsdbServerResult)
        {
            fsdbServerResult = new FsdbServerCallResult{Success = true};

            try
            {
                using (callarelEntities callarelEntities = new callarelEntities())
                {
                    using (ZipFsdbPush zipFsdb = new ZipFsdbPush(_fileRepository))
                    {
                        try
                        {
                            // The helper's bool is returned as it is. The out result keeps Success
                            // true whatever that bool is, unless an exception is caught.
                            return zipFsdb.ImportFsdbPush(fsdbPushFileToImport, callarelEntities);
                        }
                        catch (FsdbSyncFatalException fex)
                        {
                            // This handler is inside both using blocks, so zipFsdb and the context
                            // are disposed after it runs.
                            ShipSpecificLogger.Log(fex, "ImportFsdbPush experienced a sync fatal exception.", LogLevel.Fatal, _logger);
                            fsdbServerResult.Success = false;
                            fsdbServerResult.FatalExceptionType = fex.GetType().Name;
                            fsdbServerResult.FatalExceptionMessage = fex.Message;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures from opening the context or building ZipFsdbPush as well
                // as non-fatal import errors. FatalExceptionType is left unset.
                ShipSpecificLogger.Log(ex, "ImportFsdbPush Failed.", LogLevel.Error, _logger);
                fsdbServerResult.Success = false;
                return false;
            }
        }

        /// <summary>
        /// Returns the archive file name, or "" whenever any step fails.
        /// </summary>
        public string GetFsdbPull(int shipID, Guid xmlReleaseID, Guid previousXmlReleaseID, out FsdbServerCallResult fsdbServerResult)
        {
            string fsdbPullFileName = "";
            fsdbServerResult = new FsdbServerCallResult{Success = true};

            try
            {
                ConfigurationReleaseModel fsdbConfigRelease, previousFsdbConfigRelease;

                using (callarelEntities callarelEntities = new callarelEntities())
                {
                    // The release is looked up by its id alone. shipID is used only for the
                    // predecessor query and the messages.
                    var fsdbRelease = callarelEntities.configuration_xml_release.Find(xmlReleaseID);
                    if (fsdbRelease == null)
                        throw new FsdbSyncReleaseNotFoundException(
                            String.Format("Requested configuration release {0} for ship {1} not found in the FSDB.",
                                xmlReleaseID, shipID));

                    // The predecessor is the ship's latest release strictly earlier than the
                    // requested one. For releases at t1, t2 and t3, asking for t3 gives t2, and
                    // asking for t1 gives none.
                    var prevFsdbRelease = callarelEntities.configuration_xml_release.Where(r => r.ship_id == shipID && r.release_timestamp < fsdbRelease.release_timestamp)
                        .OrderByDescending(r => r.release_timestamp).FirstOrDefault();

                    // Guid.Empty stands for no predecessor, so a request for a ship's first
                    // release must send Guid.Empty as previousXmlReleaseID.
                    Guid fsdbPreviousReleaseID = prevFsdbRelease == null ? Guid.Empty : prevFsdbRelease.xml_release_id;
                    // This exception and the not-found exception above are thrown outside the
                    // inner try. They reach the general catch, which logs them and sets only
                    // Success false.
                    if (previousXmlReleaseID != fsdbPreviousReleaseID)
                        throw new FsdbSyncOutOfOrderException(
                            String.Format("There is a mismatch in the previous release information between the request and the data in the FSDB for ship {0}.  Requested {1}, found in the FSDB {2}.",
                                shipID, previousXmlReleaseID, fsdbPreviousReleaseID));

                    // The models are built while the context is still open.
                    // previousFsdbConfigRelease is null when there is no predecessor.
                    fsdbConfigRelease = getConfigReleaseModel(fsdbRelease);
                    previousFsdbConfigRelease = getConfigReleaseModel(prevFsdbRelease);
                }

                ZipFsdbPull zipFsdb = new ZipFsdbPull(_fileRepository);
                try
                {
                    // The archive is built after the context is closed, from the two models alone.
                    fsdbPullFileName = zipFsdb.CreateFsdbPullArchive(fsdbConfigRelease, previousFsdbConfigRelease);
                }
                catch (FsdbSyncFatalException fex)
                {
                    // The file name stays "", but the fatal type and message tell the client why.
                    fsdbServerResult.Success = false;
                    fsdbServerResult.FatalExceptionType = fex.GetType().Name;
                    fsdbServerResult.FatalExceptionMessage = fex.Message;
                }

                return fsdbPullFileName;
            }
            catch (Exception ex)
            {
                ShipSpecificLogger.Log(ex, "GetFsdbPull failed.", LogLevel.Error, _logger);
                fsdbServerResult.Success = false;
                return fsdbPullFileName;
            }
        }

        /// <summary>
        /// Copies a release row into a model and returns null for a null row. XDocument.Parse
        /// throws on malformed XML, and the caller's general catch reports that as a failure.
        /// </summary>
        private ConfigurationReleaseModel getConfigReleaseModel(configuration_xml_release releaseEntity)
        {
            if (releaseEntity == null)
                return null;

            return new ConfigurationReleaseModel
            {
                XmlReleaseID = releaseEntity.xml_release_id,
                ShipID = releaseEntity.ship_id,
                ReleaseDescription = releaseEntity.release_description,
                ReleaseTimestamp = releaseEntity.release_timestamp,
                ReleasedByUser = releaseEntity.released_by_user,
                DeviceConfigurationXml = XDocument.Parse(releaseEntity.configuration_xml),
                AcqMachineName = releaseEntity.acq_machine_name,
                ReleaseDeltaXml = string.IsNullOrEmpty(releaseEntity.release_delta_xml) ? null : XDocument.Parse(releaseEntity.release_delta_xml),
                XmlSchemaDefinition = ReferenceModel.Instance.ConfigXmlSchemaDefinitions[releaseEntity.config_xml_schema_def_id]
            };
        }
    }
}
