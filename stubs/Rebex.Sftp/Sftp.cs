// Stand-in for Rebex SFTP (Rebex.Sftp), which is not served here: only the members CALLAREL calls, written
// from its callers, handing the work on to SSH.NET.
using System;
using System.IO;
using Renci.SshNet;

namespace Rebex.Net
{
    /// <summary>
    /// Connect only records the server, unlike Rebex, where it opens the connection; Login then
    /// creates the SSH.NET client, which connects and authenticates together.
    /// </summary>
    public class SftpProblemDetectedEventArgs : ProblemDetectedEventArgs
    {
    }

    public class SftpTransferProgressChangedEventArgs : TransferProgressChangedEventArgs
    {
    }

    public class Sftp : FileTransferClient<SftpProblemDetectedEventArgs, SftpTransferProgressChangedEventArgs>
    {
        private SftpClient _client;

        public void Connect(string serverName, int serverPort = 22) => SetServer(serverName, serverPort);

        public override void Login(string userName, string password)
        {
            _client = new SftpClient(ServerName, ServerPort, userName, password);
            _client.Connect();
        }

        public override bool DirectoryExists(string path) => _client.Exists(path) && _client.GetAttributes(path).IsDirectory;

        protected override void UploadFile(string localPath, string remotePath, Action<long> bytesSent)
        {
            using (var stream = File.OpenRead(localPath))
                _client.UploadFile(stream, remotePath, true, sent => bytesSent((long)sent));
        }

        public override void Disconnect() => _client.Disconnect();

        public override void Dispose() => _client?.Dispose();
    }
}
