/*
 * Sends a prepared NCEI package folder to the NCEI host over SFTP and turns failures into
 * NceiTransmissionResult values. The flow matches the FTP transmitter: an anonymous login with the
 * vessel contact email, a check that the remote directory exists, then a non-recursive upload of
 * the folder's files that overwrites existing remote files. It reads the same host and remote
 * directory keys, the host through the settings repository and the directory through the
 * application configuration file.
 */
using Rebex.IO;
using Rebex.Net;
using CALLAREL.AppConfiguration;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Configuration;
using System.Threading;

namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public class NceiDirectViaSFTP : INceiTransmitter
    {
        private const string NCEI_FTP_HOST_SETTING_KEY = "NCEI.FTP.Host";
        private const string NCEI_FTP_REMOTE_DIRECTORY_PATH_SETTING_KEY = "NCEI.FTP.RemoteDirectoryPath";

        private readonly IVesselProfileRepository _vesselRepo;
        private readonly IAppSettingsRepository _appSettings;
        // Read when transmitting, so a missing setting fails the transmission, not the service
        // (which builds this transmitter whether or not NCEI is enabled).
        private string _host => _appSettings.GetApplicationSetting(NCEI_FTP_HOST_SETTING_KEY) ?? throw new AppSettingNotFoundException(NCEI_FTP_HOST_SETTING_KEY);
        private string _remoteDirectoryPath => ConfigurationManager.AppSettings[NCEI_FTP_REMOTE_DIRECTORY_PATH_SETTING_KEY] ?? throw new AppSettingNotFoundException(NCEI_FTP_REMOTE_DIRECTORY_PATH_SETTING_KEY);

        /// <summary>
        /// Used as the login password. A null contact or a null email falls back to a fixed system
        /// address.
        /// </summary>
        private string ShipEmail { get => _vesselRepo.GetProfiles().Contact.PrimaryPOC?.EMail ?? "CALLAREL.SYSTEM@AGENCY.EXAMPLE"; }
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public NceiDirectViaSFTP(IVesselProfileRepository vesselRepo, IAppSettingsRepository appSettings)
        {
            _vesselRepo = vesselRepo;
            _appSettings = appSettings;
        }

        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
        {
            try
            {
                using (var sftp = new Sftp())
                {
                    // Logs the problem type and the client action it arose in, then calls Fail on
                    // it.
                    sftp.ProblemDetected += (object sender, SftpProblemDetectedEventArgs e) =>
                    {
                        _logger.Error($"Problem of type {e.ProblemType} detected " +
                            $"when attempting sftp client action {e.Action}.");
                        e.Fail();
                    };

                    sftp.TransferProgressChanged += (object sender, SftpTransferProgressChangedEventArgs e) =>
                    {
                        // Progress is invoked directly from the transfer event and truncated to an
                        // int, so 42.9 percent reports 42.
                        percentPackaged?.Invoke(dayToSend, (int)e.ProgressPercentage);
                    };

                    sftp.Connect(_host);
                    sftp.Login("Anonymous", ShipEmail);

                    // Without the expected directory no upload is attempted: the session is closed
                    // and Error is returned.
                    if (!sftp.DirectoryExists(_remoteDirectoryPath))
                    {
                        _logger.Warn($"Cannot perform NCEI SFTP upload operation because the expected upload directory {_remoteDirectoryPath} does not exist.");
                        sftp.Disconnect();
                        return NceiTransmissionResult.Error;
                    }

                    // The wildcard source with NonRecursive uploads only the files in targetFolder
                    // itself, which for a built package are the zip and its hash file.
                    sftp.Upload($"{targetFolder}\\*", _remoteDirectoryPath, TraversalMode.NonRecursive, TransferMethod.Copy, ActionOnExistingFiles.OverwriteAll);
                    sftp.Disconnect();
                    return NceiTransmissionResult.Complete;
                }
            }
            catch (OperationCanceledException)
            {
                var dayAsString = dayToSend.Date.ToString("yyyyMMdd");
                _logger.Trace($"SFTP Transmission for {dayAsString} has been cancelled.");

                return NceiTransmissionResult.Cancelled; 
            }
            catch (Exception e)
            {
                // Any other failure, including an AppSettingNotFoundException from the host or
                // directory lookup, is logged and becomes Error.
                _logger.Error(e, "Error sending data to NCEI over SFTP");
                return NceiTransmissionResult.Error;
            }
        }
    }
}
