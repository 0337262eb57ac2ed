/*
 * Four transmitter classes share one copy routine. Each Transmit passes its own class name, and
 * whether to use rsync, to NceiCopy.Transmit. That routine finds the destination in the app
 * settings, moves the package folder's files there and reports progress after each file. Failures
 * are logged and returned as Error, and cancellation is returned as Cancelled, so callers get a
 * result rather than an exception.
 */
using NLog;
using CALLAREL.AppConfiguration;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    // The transmitters that hand the package to a Netman or storage share: each copies the
    // package folder's files into the folder its NCEI.<transmitter>.Destination setting names
    // (the rsync one runs rsync to that destination).

    public partial class AzureNetmanViaRoboCopy
    {
        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
            => NceiCopy.Transmit(nameof(AzureNetmanViaRoboCopy), false, dayToSend, targetFolder, percentPackaged, token);
    }

    public partial class AzureStorageViaRoboCopy
    {
        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
            => NceiCopy.Transmit(nameof(AzureStorageViaRoboCopy), false, dayToSend, targetFolder, percentPackaged, token);
    }

    public partial class LocalNetmanViaRoboCopy
    {
        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
            => NceiCopy.Transmit(nameof(LocalNetmanViaRoboCopy), false, dayToSend, targetFolder, percentPackaged, token);
    }

    public partial class LocalNetmanViaRsync
    {
        public NceiTransmissionResult Transmit(DateTime dayToSend, string targetFolder, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true)
            => NceiCopy.Transmit(nameof(LocalNetmanViaRsync), true, dayToSend, targetFolder, percentPackaged, token);
    }

    internal static class NceiCopy
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        internal static NceiTransmissionResult Transmit(string transmitter, bool rsync, DateTime dayToSend, string targetFolder, Action<DateTime, int> percentTransmitted, CancellationToken token)
        {
            try
            {
                // For LocalNetmanViaRsync the key is NCEI.LocalNetmanViaRsync.Destination. A
                // missing key throws AppSettingNotFoundException, which the general catch turns
                // into Error.
                string key = $"NCEI.{transmitter}.Destination";
                string destination = ConfigurationManager.AppSettings[key] ?? throw new AppSettingNotFoundException(key);
                // Trailing separators are removed so that rsync gets exactly one trailing slash,
                // which makes it copy the folder's contents rather than the folder itself.
                string source = targetFolder.TrimEnd('\\', '/');
                token.ThrowIfCancellationRequested();
                if (rsync)
                {
                    // rsync reports no progress, and the token is not checked while it runs. A
                    // nonzero exit code, or rsync not being found, ends as Error.
                    using (var p = Process.Start(new ProcessStartInfo("rsync", $"-a \"{source}/\" \"{destination}\"") { UseShellExecute = false }))
                    {
                        p.WaitForExit();
                        return p.ExitCode == 0 ? NceiTransmissionResult.Complete : NceiTransmissionResult.Error;
                    }
                }
                Directory.CreateDirectory(destination);
                // Only the files at the top of the folder are copied; subfolders are not.
                string[] files = Directory.GetFiles(source);
                for (int i = 0; i < files.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    File.Copy(files[i], Path.Combine(destination, Path.GetFileName(files[i])), true);
                    // With three files, progress goes 33, 66, 100. An empty folder reports nothing
                    // and still returns Complete.
                    percentTransmitted?.Invoke(dayToSend, (i + 1) * 100 / files.Length);
                }
                return NceiTransmissionResult.Complete;
            }
            catch (OperationCanceledException)
            {
                // This handler comes before the general one, so a cancellation from either token
                // check yields Cancelled instead of Error.
                _logger.Trace($"{transmitter} transmission for {dayToSend:yyyyMMdd} has been cancelled.");
                return NceiTransmissionResult.Cancelled;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Error sending data to NCEI with {transmitter}");
                return NceiTransmissionResult.Error;
            }
        }
    }
}
