/*
 * Checks the acquisition path end to end against live resources. A UDP datagram sent to a loopback
 * port is parsed by an interface built with the AcqModels helpers. Its MessageUpdated handler
 * passes the observation to MySQLOutput, and the row is then read back through callarelEntities.
 * Other tests cover the unknown-data event, the event sink, an interface's XML round trip and
 * FileOutput's raw data file. The two tests that wait on events use a TaskCompletionSource with a
 * 20 second limit and close the sensor in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using Xunit;
using static CALLAREL.Tests.Acq.AcqModels;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// ACQ's inputs and outputs: a UDP interface's message written to the message table, and a
    /// message written to its raw data file.
    /// </summary>
    public class OutputTests
    {
        [Fact]
        public void UdpMessageIsWrittenToMessageRows()
        {
            int portNo;
            // Binding port 0 lets the OS pick a free UDP port; the probe is disposed at once so
            // the sensor interface can bind the same number.
            using (var probe = new UdpClient(0)) portNo = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var port = Port(portNo);
            var model = Message(port, new DelimitedMessageDefModel());
            model.IsLogged = true;
            Field(model, 0, "Shortwave Radiation");
            var sensor = Interface(port);
            var output = new MySQLOutput();
            output.Open();
            var written = new TaskCompletionSource<bool>();
            // TrySetResult, unlike SetResult, does not throw if a second update arrives, and the
            // sender, cast to IConfigurable, is handed to Write along with the observation.
            sensor.Messages[model.ID].MessageUpdated += (s, observation) => { output.Write(observation, (IConfigurable)s); written.TrySetResult(true); };
            sensor.Open();
            try
            {
                using (var udp = new UdpClient())
                {
                    // The trailing newline ends the message; the stored value checked below is the
                    // text without it.
                    byte[] datagram = Encoding.ASCII.GetBytes("512.5,301.25\n");
                    udp.Send(datagram, datagram.Length, "127.0.0.1", portNo);
                }
                Assert.True(written.Task.Wait(TimeSpan.FromSeconds(20)));
                // Close comes before the read-back; Write collects rows into batches, as the next
                // test shows, so a row need not be in the table until then.
                output.Close();
            }
            finally
            {
                sensor.Close();
            }
            using (var context = new callarelEntities())
            {
                Assert.Equal("512.5,301.25", context.message.Single(m => m.message_definition_id == model.ID).message_value);
            }
        }

        /// <summary>
        /// A full batch that cannot reach the database leaves Write as a write failure, which Write
        /// counts and alerts on.
        /// </summary>
        [Fact]
        public void UnreachableDatabaseFailsAFullBatchAsAWriteFailure()
        {
            var model = Message(Port(), new DelimitedMessageDefModel());
            model.IsLogged = true;
            var output = new MySQLOutput();
            output.Open();
            // After Open, reflection replaces the private connection string with one aimed at port
            // 9 on the loopback address, so the writes that follow go to a server that is not
            // expected to answer.
            typeof(MySQLOutput).GetField("_dbConnStr", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(output, "server=127.0.0.1;port=9;user id=callarel;password=callarel");
            var observation = new MessageObservation(SourceIdFactory.Message(model), DateTime.UtcNow, "512.5,301.25");
            // The first nine calls must not throw; the tenth, which the summary calls a full
            // batch, must throw WriteToOutputException.
            for (int i = 1; i < 10; i++) output.Write(observation, Create(model));
            Assert.Throws<WriteToOutputException>(() => output.Write(observation, Create(model)));
        }

        /// <summary>The item ListenForData takes without a token is raised before it returns.</summary>
        [Fact]
        public void EventSinkRaisesTheItemItTakes()
        {
            var sink = new EventInterfaceDataSink<string>();
            string sunk = null;
            sink.DataSunk += (s, data) => sunk = data;
            sink.Add("512.5,301.25");
            sink.ListenForData();
            Assert.Equal("512.5,301.25", sunk);
        }

        [Fact]
        public void UdpInterfaceLoadedFromItsReleaseKeepsItsAddress()
        {
            var published = Port(10111);
            published.NetworkProtocol = Reference.NetworkProtocols.Values.First(p => p.Name == "UDP");
            var loaded = new NetworkInterfaceModel();
            loaded.LoadXml(published.GetXml());
            Assert.Equal("127.0.0.1", loaded.IpAddress);
        }

        [Fact]
        public void DataNoMessageMatchesIsReportedAsUnknown()
        {
            int portNo;
            using (var probe = new UdpClient(0)) portNo = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var port = Port(portNo);
            Message(port, new NmeaMessageDefModel(), "$WIMDA");
            var sensor = (CALLAREL.ACQModel.Inputs.BaseSensorInterface)Interface(port);
            var unknown = new TaskCompletionSource<string>();
            sensor.OnUnknownDataFound += (s, data) => unknown.TrySetResult(data);
            sensor.Open();
            try
            {
                // At 1201 ASCII characters including the newline, the line goes out as one
                // datagram, and the equality below requires the event to hand back all of it,
                // terminator included.
                string junk = new string('x', 1200) + "\n";
                using (var udp = new UdpClient())
                    udp.Send(Encoding.ASCII.GetBytes(junk), junk.Length, "127.0.0.1", portNo);
                Assert.True(unknown.Task.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(junk, unknown.Task.Result);
            }
            finally
            {
                sensor.Close();
            }
        }

        [Fact]
        public void MessageIsWrittenToItsRawDataFile()
        {
            var model = Message(Port(), new DelimitedMessageDefModel());
            model.IsLogged = true;
            model.LogFolderPath = "AcqTest" + Guid.NewGuid().ToString("N");
            var settings = new AppSettingsRepository();
            var output = new FileOutput(settings);
            output.Open();
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            output.Write(new MessageObservation(SourceIdFactory.Message(model), time, "512.5,301.25"), Create(model));
            output.Close();

            // The file lands under DefaultCALLARELFolder, then DATA, RAW DATA and the GUID-based
            // LogFolderPath, so Single finds the one file this test wrote.
            string folder = Path.Combine(settings.GetApplicationSetting("DefaultCALLARELFolder"), "DATA", "RAW DATA", model.LogFolderPath);
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
            Directory.Delete(folder, true);
            // The second line holds the record: the fixed UTC time in round-trip form ending in Z,
            // the definition ID, then the raw value, separated by a comma and space.
            Assert.Equal($"2024-05-06T07:08:09.0000000Z, {model.ID}, 512.5,301.25", lines[1]);
        }
    }
}
