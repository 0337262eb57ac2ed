/*
 * Uploads a prepared NCEI package folder to the NCEI host over plain FTP and reports the outcome
 * as a result value instead of throwing. Transmit logs in anonymously with the vessel contact
 * email as the password and checks that the configured remote directory exists. It then copies
 * every file directly inside the folder, overwriting remote files of the same name. The host comes
 * from the settings repository and the remote directory from the application configuration file,
 * and both are read on each access.
 */
using NLog;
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
    public class NceiDirectViaFTP : INceiTransmitter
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
        /// Falls back to a fixed system address when the vessel has no primary point of contact or
        /// that contact has no email.
        /// </summary>
        private string ShipEmail { get => _vesselRepo.GetProfiles().Contact.PrimaryPOC?.EMail ?? "CALLAREL.SYSTEM@AGENCY.EXAMPLE"; }
        private readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public NceiDirectViaFTP(IVesselProfileRepository vesselRepo, IAppSettingsRepository appSettings)
        {
            _vesselRepo = vesselRepo;
            _appSettings = appSettings;
        }

        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
        {
            try
            {
                using (var ftp = new Ftp())
                {
                    // Each problem the client reports is logged with its type and the action it
                    // arose in before Fail is called on it.
                    ftp.ProblemDetected += (object sender, FtpProblemDetectedEventArgs e) =>
                    {
                        _logger.Error($"Problem of type {e.ProblemType} detected " +
                            $"when attempting sftp client action {e.Action}.");
                        e.Fail();
                    };
                    ftp.TransferProgressChanged += (object sender, FtpTransferProgressChangedEventArgs e) =>
                    {
                        // Upload progress is forwarded synchronously, and the percentage is
                        // truncated, so 99.7 is reported as 99.
                        percentPackaged?.Invoke(dayToSend, (int)e.ProgressPercentage);
                    };
                    ftp.Connect(_host);
                    ftp.Login("Anonymous", ShipEmail);

                    // A missing directory ends the attempt with Error after disconnecting, and
                    // nothing is created on the server.
                    if (!ftp.DirectoryExists(_remoteDirectoryPath))
                    {
                        _logger.Warn($"Cannot perform NCEI FTP upload operation because the expected upload directory {_remoteDirectoryPath} does not exist.");
                        ftp.Disconnect();
                        return NceiTransmissionResult.Error;
                    }

                    // The trailing wildcard with NonRecursive sends only the files directly in
                    // targetFolder, not its subfolders.
                    ftp.Upload($"{targetFolder}\\*", _remoteDirectoryPath, TraversalMode.NonRecursive, TransferMethod.Copy, ActionOnExistingFiles.OverwriteAll);
                    ftp.Disconnect();
                    return NceiTransmissionResult.Complete;
                }
            }
            catch (OperationCanceledException)
            {
                var dayAsString = dayToSend.Date.ToString("yyyyMMdd");
                _logger.Trace($"FTP Transmission for {dayAsString} has been cancelled.");

                return NceiTransmissionResult.Cancelled;
            }
            catch (Exception e)
            {
                // Any other failure, including a missing host or directory setting, is logged and
                // reported as Error.
                _logger.Error(e, "Error sending data to NCEI over FTP");
                return NceiTransmissionResult.Error;
            }
        }
    }
}
