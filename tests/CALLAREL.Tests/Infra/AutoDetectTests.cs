/*
 * Runs sensor auto-detection through its WCF client against three socat pseudo-terminals fed by a
 * timer, and reads the results from the detection repository. The Ports fixture is shared by all
 * three tests: it starts the socat processes, waits for their device links, starts the feeding
 * timer and hosts the command handler on a fixed port. Its Dispose stops the timer, detection and
 * host before killing socat and deleting the links. Each test starts detection and then polls the
 * repository until that port's status holds a completion reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using CALLAREL.AutoDetect.Console;
using CALLAREL.AutoDetect.WCF;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.LORRAZO.DAL;
using Unity;
using Xunit;

namespace CALLAREL.Tests.Infra
{
    /// <summary>
    /// Sensor auto-detection as the console wires it (its Unity registrations, its WCF command
    /// handler behind a basic HTTP endpoint, called through the client the other programs use), on
    /// three pseudo-terminals that Mono lists as serial ports: /dev/ttyS40 (COM41) carries NMEA
    /// sentences, /dev/ttyS41 (COM42) stays silent, /dev/ttyS42 (COM43) carries control bytes.
    /// </summary>
    public class AutoDetectTests : IClassFixture<AutoDetectTests.Ports>
    {
        public sealed class Ports : IDisposable
        {
            [DllImport("__Internal")]
            private static extern void mono_dllmap_insert(IntPtr image, string dll, string func, string tdll, string tfunc);

            /// <summary>
            /// One socat per port, in the order ttyS40, ttyS41, ttyS42; the timer writes to them by
            /// index.
            /// </summary>
            private readonly Process[] _sensors;
            private readonly Timer _talker;
            private readonly ServiceHost _host;
            public readonly AutoDetectCommandClient Client;
            public readonly IDetectedMessageRepository Repository;

            public Ports()
            {
                // Mono 6.8 fails opening a pseudo-terminal: since Linux 4.16 it lacks the modem-line
                // ioctl (ENOTTY) behind set_signal, which a function that never returns -1 answers here.
                mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libMonoPosixHelper.so", "is_baud_rate_legal");
                // The loop waits until all three link paths exist before anything can open them.
                _sensors = new[] { Socat("/dev/ttyS40"), Socat("/dev/ttyS41"), Socat("/dev/ttyS42") };
                while (!File.Exists("/dev/ttyS40") || !File.Exists("/dev/ttyS41") || !File.Exists("/dev/ttyS42")) Thread.Sleep(50);
                // Fires at once and then every 200 ms, writing a line to the first and third
                // ports; nothing is ever written to the second, so it stays silent.
                _talker = new Timer(_ => { _sensors[0].StandardInput.Write("$GPGLL,4916.45,N,12311.12,W,225444,A*31\r\n"); _sensors[2].StandardInput.Write("\x01\x02\x03\x04A\r\n"); }, null, 0, 200);

                var container = UnityConfig.GetConfiguredContainer();
                Repository = container.Resolve<IDetectedMessageRepository>();
                var address = new EndpointAddress("http://127.0.0.1:8745/CALLAREL/AutoDetect/");
                _host = new ServiceHost(container.Resolve<CALLAREL.AutoDetectModel.WCF.IAutoDetectCommand>(), address.Uri);
                _host.AddServiceEndpoint(typeof(CALLAREL.AutoDetectModel.WCF.IAutoDetectCommand), new BasicHttpBinding(), "");
                _host.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on its thread, which EF refuses.
                System.Transactions.Transaction.Current = null;
                Client = new AutoDetectCommandClient(new BasicHttpBinding(), address);
            }

            /// <summary>
            /// -u copies in one direction only, from this process's redirected stdin into a raw pty
            /// with echo off, and link= names that pty at the given path.
            /// </summary>
            private static Process Socat(string port) => Process.Start(new ProcessStartInfo("socat",
                $"-u STDIN pty,raw,echo=0,link={port}") { UseShellExecute = false, RedirectStandardInput = true });

            /// <summary>
            /// Polls the repository every 500 ms for up to 120 s; a null status or one without a
            /// completion reason keeps it waiting, and the first reason seen is returned.
            /// </summary>
            public auto_detection_status WaitForCompletion(string port)
            {
                for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(120); Thread.Sleep(500))
                {
                    var status = Repository.GetAutoDetectionStatus(port);
                    if (status?.detection_complete_reason != null) return status;
                }
                throw new TimeoutException("Detection did not complete on " + port);
            }

            public void Dispose()
            {
                // The timer stops first so it no longer writes to socat processes about to be
                // killed; detection is stopped while the host is still open to take that call.
                _talker.Dispose();
                Client.StopDetection();
                _host.Close();
                foreach (var sensor in _sensors) { sensor.Kill(); sensor.WaitForExit(); }
                File.Delete("/dev/ttyS40");
                File.Delete("/dev/ttyS41");
                File.Delete("/dev/ttyS42");
            }
        }

        private readonly Ports _ports;

        public AutoDetectTests(Ports ports) { _ports = ports; }

        [Fact]
        public void DetectionOnAPortRecordsTheNmeaSentenceLabelsAndTheirSettings()
        {
            _ports.Client.DetectOnInterfaceAsync("COM41", true).Wait();

            Assert.Equal("MessagesFound", _ports.WaitForCompletion("COM41").detection_complete_reason);
            // Detected messages are keyed by port number, so COM41 is matched as 41.
            var found = _ports.Repository.GetDetectedMessages(true).Where(m => m.ComPort == 41).ToList();
            Assert.Contains(found, m => m.SentenceLabel?.Name == "$GPGLL");
            Assert.All(found, m => Assert.Equal(4800, m.BaudRate));
        }

        [Fact]
        public void DetectionOnAPortOfControlBytesFindsNoMessage()
        {
            _ports.Client.DetectOnInterfaceAsync("COM43", true).Wait();

            Assert.Equal("CommonSettingsExhausted", _ports.WaitForCompletion("COM43").detection_complete_reason);
        }

        [Fact]
        public void DetectionOnAllPortsEndsASilentPortWithTheNoDataReason()
        {
            _ports.Client.DetectAllAsync(false).Wait();

            Assert.Equal("TestFoundNoData", _ports.WaitForCompletion("COM42").detection_complete_reason);
            // DetectAll started every port, so detection that may still be running on the other
            // ports is stopped here.
            _ports.Client.StopDetection();
        }
    }
}
