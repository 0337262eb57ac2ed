/*
 * Runs two checks on the NetCDF side of the system against the database, each with a TestSettings
 * scratch folder. The first installs the service exe and an edited copy of its config in the
 * scratch folder and starts it under mono-service. It then drives the service through its WCF
 * client: ten NetCDF exports over messages logged for two GLL definitions, followed by one
 * raw-file zip. The second calls CleanupManager directly to delete sensor data older than a
 * cut-off and checks which row remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.Cleanup;
using CALLAREL.DataManagerRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf;
using CALLAREL.NetCdf.Models;
using CALLAREL.NetCdf.Models.WCF;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.NetCdf.ViewModel;
using CALLAREL.NetCdf.WCF;
using CALLAREL.Tests.Cfe;
using Xunit;

namespace CALLAREL.Tests.Dissemination
{
    /// <summary>
    /// The NetCdf service started from its exe on 127.0.0.1 and called through its client; data
    /// cleanup. DefaultCALLARELFolder is a scratch folder.
    /// </summary>
    [Collection("Cfe")]
    public class NetCdfServiceTests
    {
        /// <summary>
        /// The installed service's exe.config where the repository joins its Windows path: under
        /// MONO_IOMAP=all (CI) in the folder Services/NetCdf, without it one file name.
        /// </summary>
        private static void writeServiceConfig(TestSettings settings)
        {
            Directory.CreateDirectory(Path.Combine(settings.Folder, "Services", "NetCdf"));
            File.WriteAllText(Path.Combine(settings.Folder, @"Services\NetCdf\CALLAREL.NetCdf.Service.exe.config"), "<configuration />");
        }

        /// <summary>
        /// Inserts one message per timestamp under the given definition, each with the same GLL
        /// sentence, and saves them all in one SaveChanges.
        /// </summary>
        private static void addMessages(Guid definitionId, params DateTime[] stamps)
        {
            using (var context = new callarelEntities())
            {
                foreach (var t in stamps)
                    context.message.Add(new message { message_definition_id = definitionId, timestamp = t, message_value = "$GPGLL,4916.45,N,12311.12,W,225444,A*1D" });
                context.SaveChanges();
            }
        }

        /// <summary>
        /// A range with two message definitions is exported by two child exports at once, each
        /// writing its own NetCDF file: each of ten exports finishes with both files whole.
        /// </summary>
        [Fact]
        public void ExportAndRawFileZipThroughTheService()
        {
            // OutputFileNameFormat is set before any raw file name is built below with
            // GetOutputFilename, and it stays set while the service runs.
            using (var settings = new TestSettings("OutputFileNameFormat", "3"))
            {
                NmeaMessageDefModel gll;
                var definitions = new List<NmeaMessageDefModel>();
                DateTime released;
                using (var repo = WorkingConfigurationTests.NewRepository())
                {
                    // Builds the working configuration and hands back the first GLL definition
                    // along with the port that the second definition is added on.
                    var port = WorkingConfigurationTests.BuildConfiguration(repo, out gll);
                    definitions.Add(gll);
                    // A second GLL, from the GNSS talker: its file is named after its own label.
                    definitions.Add(repo.AddNmeaMessageDef("$GPGLL", "GNSS position", port, new[] { 1, 2, 3, 4, 5, 6 }));
                    definitions[1].SentenceLabel.UserEnteredValue = "$GNGLL";
                    foreach (var definition in definitions)
                    {
                        definition.IsLogged = true;
                        // The formats the GLL fields are read in.
                        definition.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Time").TimeFormat = ReferenceModel.Instance.TimeValueFormats[1];
                        definition.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Latitude").LatitudeFormat = ReferenceModel.Instance.LatitudeFormats[2];
                        definition.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Longitude").LongitudeFormat = ReferenceModel.Instance.LongitudeFormats[2];
                    }
                    // Publishing creates the release whose timestamp starts the export range. The
                    // messages below are stamped just after it so that they fall inside the range.
                    WorkingConfigurationTests.Publish(repo, "netcdf export");
                    released = repo.GetCurrentConfigurationReleaseForShip(1).ReleaseTimestamp;
                }
                // Five rows in three chunks of two (MaxDatabaseMessagesChunkSize): a row on a chunk
                // boundary is written once.
                var stamps = Enumerable.Range(1, 5).Select(i => released.AddMilliseconds(100 * i)).ToArray();
                foreach (var definition in definitions)
                    addMessages(definition.ID, stamps);
                while (DateTime.UtcNow < stamps.Last().AddSeconds(1))
                    Thread.Sleep(100);

                // Raw GPS files for two days. The raw export below asks for a one-day range, so
                // only the first day's file is expected in its zip.
                string rawFolder = Directory.CreateDirectory(Path.Combine(settings.Folder, "DATA", "RAW DATA", "GPS")).FullName;
                foreach (int day in new[] { 1, 5 })
                    File.WriteAllText(Path.Combine(rawFolder, new AppSettingsRepository().GetOutputFilename("GPS", new DateTime(2024, 3, day), "RAW", "log")), "raw");

                // The service as installed: its exe and exe.config under Services/NetCdf (the
                // config with a free port and two-row chunks), run by mono-service with Windows
                // paths mapped, its assemblies from this test's folder.
                string serviceFolder = Directory.CreateDirectory(Path.Combine(settings.Folder, "Services", "NetCdf")).FullName;
                // The test's own output folder supplies the service exe, the config template and,
                // through MONO_PATH, the assemblies.
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                File.Copy(Path.Combine(bin, "CALLAREL.NetCdf.Service.exe"), Path.Combine(serviceFolder, "CALLAREL.NetCdf.Service.exe"));
                // A free port is found by binding to port 0 and releasing it. The service is
                // expected to bind that same port when it starts.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                string address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/NetCdf";
                listener.Stop();
                var config = XDocument.Load(Path.Combine(bin, "CALLAREL.NetCdf.Service.exe.config"));
                config.Descendants("add").Single(a => (string)a.Attribute("key") == "MaxDatabaseMessagesChunkSize").SetAttributeValue("value", "2");
                config.Descendants("add").Single(a => (string)a.Attribute("key") == "NetCdf.HubBaseUrl").SetAttributeValue("value", "http://127.0.0.1:9/");
                // Single requires the config to hold exactly one endpoint; its address is replaced
                // with the free port's URL.
                config.Descendants("endpoint").Single().SetAttributeValue("address", address);
                config.Save(Path.Combine(serviceFolder, "CALLAREL.NetCdf.Service.exe.config"));
                // mono-service runs with the service folder as its directory and a lock file
                // inside that folder.
                var start = new ProcessStartInfo("mono-service", $"--debug -d:{serviceFolder} -l:{Path.Combine(serviceFolder, "lock")} CALLAREL.NetCdf.Service.exe") { UseShellExecute = false };
                start.EnvironmentVariables["MONO_PATH"] = bin;
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var service = Process.Start(start))
                {
                    // The finally block kills the service, so a failed assertion does not leave it
                    // running.
                    try
                    {
                        var client = new NetCdfCommandClient(new BasicHttpBinding(), new EndpointAddress(address));
                        for (int run = 0; run < 10; run++)
                        {
                            ExportViewModel export = null;
                            // The service may not be listening yet. A CommunicationException
                            // aborts the faulted client, replaces it and waits half a second, for
                            // up to 120 tries (about a minute).
                            for (int i = 0; i < 120 && export == null; i++)
                            {
                                try { export = client.CreateExportJob(new CreateExportContract { StartDate = released, EndDate = DateTime.UtcNow.AddMinutes(1), ExportType = NetCdfExportType.User, ExportFormat = NetCdfExportFormat.NetCDF }); }
                                catch (CommunicationException) { client.Abort(); client = new NetCdfCommandClient(new BasicHttpBinding(), new EndpointAddress(address)); Thread.Sleep(500); }
                            }
                            // Polls progress every 100 ms, up to 300 times (about 30 s), until it
                            // reads 1. The database status check below fails if the export never
                            // completed.
                            for (int i = 0; i < 300 && client.GetExportJobProgress(export.Id) != 1; i++)
                                Thread.Sleep(100);
                            Assert.Equal((int)NetCdfExportStatus.CompletedSuccessfully, new NetCdfExportRepository(new AppSettingsRepository()).FindById(export.Id).netcdf_export_status_id);

                            string nc = Path.Combine(settings.Folder, "export" + run);
                            // The service returns the zip's path. Each run unpacks it into its own
                            // folder so that the ten runs do not mix files.
                            using (var zip = ZipFile.OpenRead(client.GetExportFilePath(export.Id)))
                                zip.ExtractToDirectory(nc);
                            // Two files are expected, one per definition, because each label gets
                            // its own file.
                            Assert.Equal(2, Directory.GetFiles(nc).Length);
                            foreach (var file in Directory.GetFiles(nc))
                            {
                                // ncdump -h prints only the header. The obs dimension must report
                                // 5 records, so no row on a chunk boundary was lost or written
                                // twice.
                                var ncdump = Process.Start(new ProcessStartInfo("ncdump", "-h " + file) { RedirectStandardOutput = true, UseShellExecute = false });
                                Assert.Contains("obs = UNLIMITED ; // (5 currently)", ncdump.StandardOutput.ReadToEnd());
                            }
                        }

                        // The zip lies under a Windows path the service mapped onto existing folders.
                        string rawZip = client.ExportRawFiles(new RawFileExportContract { StartDate = new DateTime(2024, 3, 1), EndDate = new DateTime(2024, 3, 2) });
                        // The service answers with a Windows path. Its file name is taken after
                        // turning backslashes into slashes, then searched for across the whole
                        // scratch folder, which must hold exactly one match.
                        using (var zip = ZipFile.OpenRead(Directory.GetFiles(settings.Folder, Path.GetFileName(rawZip.Replace('\\', '/')), SearchOption.AllDirectories).Single()))
                            Assert.Equal("20240301T000000Z_GPS.RAW.log", zip.Entries.Single().Name);
                        client.Close();
                    }
                    finally
                    {
                        // The service has no other stop step, so it is killed here whether the
                        // test passed or failed.
                        if (!service.HasExited) service.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Stores two messages under a fresh definition id, one before and one after the cut-off,
        /// and runs only the database sensor-data target. Only the later message should remain.
        /// </summary>
        [Fact]
        public void CleanupDeletesSensorDataBeforeTheDate()
        {
            using (var settings = new TestSettings())
            {
                // The service config is written to where the installed service keeps it before the
                // cleanup objects are built.
                writeServiceConfig(settings);
                var definition = Guid.NewGuid();
                addMessages(definition, new DateTime(2000, 1, 1), new DateTime(2000, 1, 3));
                var appSettings = new AppSettingsRepository();
                var exports = new NetCdfExportRepository(appSettings);
                var cleanup = new CleanupManager(new MessageRepository(), appSettings, exports, new NetCdfExportFileHandler(exports, appSettings, null), null);
                cleanup.Targets.Single(t => t.Name == CleanupManager.DatabaseSensorDataTargetName).DeleteData = true;

                // Result blocks until the cleanup task finishes, and the task must report true.
                Assert.True(cleanup.CleanupDataPriorTo(new DateTime(2000, 1, 2)).Result);
                using (var context = new callarelEntities())
                {
                    var left = context.message.Where(m => m.message_definition_id == definition).ToList();
                    Assert.Equal(new DateTime(2000, 1, 3), left.Single().timestamp);
                    // The kept message is removed so the test leaves no rows behind.
                    context.message.RemoveRange(left);
                    context.SaveChanges();
                }
            }
        }
    }
}
