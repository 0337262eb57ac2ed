using System;
using System.Net.Sockets;

namespace RENVARIA.Common.NTP
{
    /// <summary>
    /// A simple SNTP client (RFC 4330): one request over UDP to the given time server.
    /// </summary>
    public class NtpConnection
    {
        public const int DefaultPort = 123;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string _server;
        private readonly int _port;

        /// <param name="server">Host name or IP address of the time server.</param>
        public NtpConnection(string server, int port = DefaultPort)
        {
            _server = server;
            _port = port;
        }

        /// <summary>
        /// Milliseconds to wait for the server's answer before a SocketException is thrown.
        /// </summary>
        public int TimeoutMilliseconds { get; set; } = 5000;

        /// <summary>
        /// The server's current UTC time: the local clock corrected by the offset the exchange
        /// measured, ((T2 - T1) + (T3 - T4)) / 2, which takes out the network delay.
        /// </summary>
        public DateTime GetUtc()
        {
            var request = new byte[48];
            request[0] = 0x1B; // LI 0, version 3, mode 3 (client)

            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = TimeoutMilliseconds;
                client.Connect(_server, _port);

                DateTime t1 = DateTime.UtcNow;
                WriteTimestamp(request, 40, t1);
                client.Send(request, request.Length);

                var endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] reply = client.Receive(ref endPoint);
                DateTime t4 = DateTime.UtcNow;

                if (reply.Length < 48)
                    throw new InvalidOperationException($"NTP reply from {_server} is {reply.Length} bytes, 48 expected.");

                DateTime t2 = ReadTimestamp(reply, 32); // receive timestamp
                DateTime t3 = ReadTimestamp(reply, 40); // transmit timestamp
                var offset = TimeSpan.FromTicks(((t2 - t1).Ticks + (t3 - t4).Ticks) / 2);
                return DateTime.UtcNow + offset;
            }
        }

        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = (ulong)data[offset] << 24 | (ulong)data[offset + 1] << 16 | (ulong)data[offset + 2] << 8 | data[offset + 3];
            ulong fraction = (ulong)data[offset + 4] << 24 | (ulong)data[offset + 5] << 16 | (ulong)data[offset + 6] << 8 | data[offset + 7];
            return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        private static void WriteTimestamp(byte[] data, int offset, DateTime utc)
        {
            long ticks = (utc - NtpEpoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            for (int i = 0; i < 4; i++)
            {
                data[offset + i] = (byte)(seconds >> (24 - 8 * i));
                data[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }
    }
}
