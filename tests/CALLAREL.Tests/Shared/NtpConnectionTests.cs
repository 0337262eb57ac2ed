/*
 * Measures the clock offset of an NTP responder on a loopback port that answers one request as if
 * its clock ran an hour ahead, and checks that NtpConnection reports about that hour.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RENVARIA.Common.NTP;
using Xunit;

namespace CALLAREL.Tests.Shared
{
    public class NtpConnectionTests
    {
        [Fact]
        public void OffsetOfAServerAnHourAheadIsMeasured()
        {
            // Binding to port 0 lets the system choose a free port, which the next line reads
            // back.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                // A responder whose clock is one hour ahead: it answers with the client's transmit
                // time plus 3600 s as its receive and transmit times.
                var responder = Task.Run(() =>
                {
                    var client = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = server.Receive(ref client);
                    var reply = new byte[48];
                    reply[0] = 0x1C; // version 3, mode 4 (server)
                    // Reads the seconds half of the client's transmit timestamp (bytes 40–43,
                    // big-endian) and adds 3600.
                    uint seconds = (uint)(request[40] << 24 | request[41] << 16 | request[42] << 8 | request[43]) + 3600;
                    // Runs for at = 32 (receive timestamp) and at = 40 (transmit timestamp). Each
                    // gets the shifted seconds, plus the request's fraction bytes 44–47 unchanged.
                    for (int at = 32; at <= 40; at += 8)
                    {
                        reply[at] = (byte)(seconds >> 24); reply[at + 1] = (byte)(seconds >> 16);
                        reply[at + 2] = (byte)(seconds >> 8); reply[at + 3] = (byte)seconds;
                        Array.Copy(request, 44, reply, at + 4, 4);
                    }
                    server.Send(reply, reply.Length, client);
                });

                DateTime remote = new NtpConnection("127.0.0.1", port).GetUtc();

                Assert.True(responder.Wait(5000));
                // The one-second margin either side leaves room for the round trip and the time
                // taken to read DateTime.UtcNow.
                Assert.InRange((remote - DateTime.UtcNow).TotalSeconds, 3599, 3601);
            }
        }
    }
}
