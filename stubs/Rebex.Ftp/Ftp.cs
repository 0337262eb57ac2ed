// Stand-in for Rebex FTP (Rebex.Ftp), which is not served here: only the members CALLAREL calls, written
// from its callers, handing the work on to FluentFTP.
using System;
using System.IO;
using FluentFTP;

namespace Rebex.Net
{
    /// <summary>
    /// Connect only records the server, unlike Rebex, where it opens the connection; Login then
    /// creates the FluentFTP client, which connects and signs in together.
    /// </summary>
    public class FtpProblemDetectedEventArgs : ProblemDetectedEventArgs
    {
    }

    public class FtpTransferProgressChangedEventArgs : TransferProgressChangedEventArgs
    {
    }

    public class Ftp : FileTransferClient<FtpProblemDetectedEventArgs, FtpTransferProgressChangedEventArgs>
    {
        private FtpClient _client;

        public void Connect(string serverName, int serverPort = 21) => SetServer(serverName, serverPort);

        public override void Login(string userName, string password)
        {
            _client = new FtpClient(ServerName, userName, password, ServerPort);
            _client.Connect();
        }

        public override bool DirectoryExists(string path) => _client.DirectoryExists(path);

        protected override void UploadFile(string localPath, string remotePath, Action<long> bytesSent)
        {
            var status = _client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None,
                p => bytesSent(p.TransferredBytes));
            if (status == FtpStatus.Failed)
                throw new IOException("FTP upload of " + localPath + " to " + remotePath + " failed");
        }

        public override void Disconnect() => _client.Disconnect();

        public override void Dispose() => _client?.Dispose();
    }
}
