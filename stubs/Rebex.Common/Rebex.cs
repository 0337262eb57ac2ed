// Stand-in for Rebex's common assembly (Rebex.Common), which is not served here: only the members CALLAREL
// calls, written from its callers, plus the upload logic the FTP and SFTP stand-ins share.
using System;
using System.IO;
using System.Linq;
using Rebex.IO;

namespace Rebex
{
    /// <summary>Where callers put a licence key. The stand-ins need none: the value is only kept.</summary>
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}

namespace Rebex.IO
{
    /// <summary>Only the files directly in the matched folder are transferred.</summary>
    public enum TraversalMode { NonRecursive }

    /// <summary>Transferred files are kept at the source.</summary>
    public enum TransferMethod { Copy }

    /// <summary>Files already at the target are replaced.</summary>
    public enum ActionOnExistingFiles { OverwriteAll }

    public enum TransferProblemType { CannotTransferFile }

    public enum TransferAction { Uploading }
}

namespace Rebex.Net
{
    public abstract class ProblemDetectedEventArgs : EventArgs
    {
        public TransferProblemType ProblemType { get; internal set; }

        public TransferAction Action { get; internal set; }

        internal bool Failed { get; private set; }

        /// <summary>Ends the transfer with the problem's error; otherwise the file is skipped.</summary>
        public void Fail() => Failed = true;
    }

    public abstract class TransferProgressChangedEventArgs : EventArgs
    {
        /// <summary>Share of all bytes of the current transfer sent so far, 0 to 100.</summary>
        public double ProgressPercentage { get; internal set; }
    }

    /// <summary>Connect records the server; Login opens the session there.</summary>
    public abstract class FileTransferClient<TProblem, TProgress> : IDisposable
        where TProblem : ProblemDetectedEventArgs, new()
        where TProgress : TransferProgressChangedEventArgs, new()
    {
        protected string ServerName { get; private set; }

        protected int ServerPort { get; private set; }

        public event EventHandler<TProblem> ProblemDetected;

        public event EventHandler<TProgress> TransferProgressChanged;

        protected void SetServer(string serverName, int serverPort)
        {
            ServerName = serverName;
            ServerPort = serverPort;
        }

        public abstract void Login(string userName, string password);

        public abstract bool DirectoryExists(string path);

        public abstract void Disconnect();

        public abstract void Dispose();

        /// <summary>Uploads one file, replacing one of the same name, reporting the bytes sent so far.</summary>
        protected abstract void UploadFile(string localPath, string remotePath, Action<long> bytesSent);

        /// <summary>
        /// Uploads the files matching localPath ("folder\*" or "folder/*": the last separator of either kind
        /// ends the folder) into remoteDirectory.
        /// </summary>
        public void Upload(string localPath, string remoteDirectory, TraversalMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
        {
            int cut = localPath.LastIndexOfAny(new[] { '\\', '/' });
            var folder = cut < 0 ? "." : cut == 0 ? "/" : localPath.Substring(0, cut);
            var files = Directory.GetFiles(folder, localPath.Substring(cut + 1), SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f)).ToArray();
            var target = remoteDirectory.EndsWith("/") ? remoteDirectory : remoteDirectory + "/";
            long total = files.Sum(f => f.Length), done = 0;
            foreach (var file in files)
            {
                try
                {
                    UploadFile(file.FullName, target + file.Name, sent => OnProgress(done + sent, total));
                }
                catch (Exception) when (!FailOnProblem())
                {
                    // The handler did not fail the transfer: the file is skipped.
                }
                done += file.Length;
            }
        }

        private bool FailOnProblem()
        {
            var handler = ProblemDetected;
            if (handler == null) return true;
            var args = new TProblem { ProblemType = TransferProblemType.CannotTransferFile, Action = TransferAction.Uploading };
            handler(this, args);
            return args.Failed;
        }

        private void OnProgress(long sent, long total)
        {
            TransferProgressChanged?.Invoke(this, new TProgress { ProgressPercentage = total == 0 ? 100 : 100.0 * sent / total });
        }
    }
}
