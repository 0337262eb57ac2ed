/*
 * Tests the SAMOS path in two ways. The first packages a day of logged one-minute averages and
 * mails it to a local SMTP listener. It places the average into the first configuration read,
 * through a repository subclass, instead of publishing with SAMOS enabled, then parses the
 * captured DATA as a MIME message to check the recipient and the text attachment. The second
 * publishes with SAMOS enabled and checks the average built over a pressure field. It runs in its
 * own collection, after setting up the app domain as a hosted web app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.DataDisseminationRepositories.SAMOS;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing;
using CALLAREL.Tests.Cfe;
using CALLAREL.VesselProfileRepositories;
using MimeKit;
using Xunit;

namespace CALLAREL.Tests.Dissemination
{
    [Collection("Cfe")]
    public class SamosTests
    {
        /// <summary>
        /// A one-message SMTP server on 127.0.0.1: answers each command and keeps the DATA.
        /// </summary>
        private static Task<string> receiveOneMail(TcpListener listener)
        {
            // Accepts a single connection. After any special reply, every command line gets 250:
            // DATA gets 354, then 250 once the lone dot arrives, and QUIT gets 221 and ends the
            // loop.
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 localhost");
                    var data = new StringBuilder();
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go ahead");
                            // Each data line is kept with CRLF so the result parses as a MIME
                            // message. The terminating dot is not kept.
                            while ((line = reader.ReadLine()) != ".")
                                data.Append(line).Append("\r\n");
                        }
                        else if (line.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        writer.WriteLine("250 OK");
                    }
                    return data.ToString();
                }
            });
        }

        /// <summary>
        /// The published configurations, the first one read also holding a SAMOS one-minute
        /// average of atmospheric pressure (designator P). CFE adds such averages when it publishes
        /// with SAMOS enabled, a validation path that leaves this process reading System.Web's
        /// configuration under Mono.
        /// </summary>
        private class ConfigurationsWithSamosAverage : DeviceConfigurationRepository
        {
            /// <summary>
            /// Public so that the test can log a message under its ID.
            /// </summary>
            public readonly DerivedMessageDefModel Average = new DerivedMessageDefModel { ID = Guid.NewGuid(), Delimiters = new[] { ReferenceModel.Instance.AsciiCharacters[44] } };
            /// <summary>
            /// Caches each release's configuration so that every read of a release returns the same
            /// object, including the added average.
            /// </summary>
            private readonly Dictionary<Guid, DeviceConfigurationModel> _read = new Dictionary<Guid, DeviceConfigurationModel>();

            public ConfigurationsWithSamosAverage(AppSettingsRepository settings)
                : base(new ReferenceRepository(settings), settings, new CallarelFileRepository(settings))
            {
                var pressure = new DerivedDataFieldDefModel { ID = Guid.NewGuid(), DataFieldPosition = 1, DisplayOrder = 1, SamosDesignator = "P" };
                pressure.Category.SelectedRefModel = ReferenceModel.Instance.DataFieldCategories[10];
                Average.Relationships.Add(new RelationshipModel(pressure, RelationshipType.Owner));
                // As a release loads it: owned by its SAMOS interface, IsSamos not set.
                Average.Relationships.Add(new RelationshipModel(new SamosDerivedInterfaceModel(), RelationshipType.OwnedBy));
            }

            public override DeviceConfigurationModel GetDeviceConfiguration(Guid xmlReleaseID)
            {
                if (!_read.TryGetValue(xmlReleaseID, out var config))
                {
                    _read[xmlReleaseID] = config = base.GetDeviceConfiguration(xmlReleaseID);
                    // Only the first release read gets the average and its field, keyed by their
                    // IDs. The test reads the current release first so that this is the release
                    // that carries them.
                    if (_read.Count == 1)
                        foreach (var model in new ConfigModel[] { Average, Average.DataFieldDefinitions.Single() })
                            config.ConfigModels[model.ID] = model;
                }
                return config;
            }
        }

        [Fact]
        public void SamosDayIsBuiltFromLoggedAveragesAndMailed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var settings = new TestSettings("SMTP.Host", "127.0.0.1", "SMTP.Port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "SAMOS.DataEmailAddress", "samos@dac.test"))
            {
                DateTime released;
                using (var repo = WorkingConfigurationTests.NewRepository())
                {
                    WorkingConfigurationTests.BuildConfiguration(repo, out _);
                    WorkingConfigurationTests.Publish(repo, "samos");
                    released = repo.GetCurrentConfigurationReleaseForShip(1).ReleaseTimestamp;
                }
                var appSettings = new AppSettingsRepository();
                var configurations = new ConfigurationsWithSamosAverage(appSettings);
                // This first read fixes which release holds the average, before the dissemination
                // repository reads it.
                configurations.GetDeviceConfiguration(configurations.CurrentConfigurationRelease.XmlReleaseID);
                DateTime stamp = released.AddMilliseconds(100);
                using (var context = new callarelEntities())
                {
                    // The text after the sentence label is the average's only field value.
                    context.message.Add(new message { message_definition_id = configurations.Average.ID, timestamp = stamp, message_value = "$DERIV,1013.25" });
                    context.SaveChanges();
                }
                // Sends only once the message stamp is half a second in the past.
                while (DateTime.UtcNow < stamp.AddMilliseconds(500))
                    Thread.Sleep(50);

                var vessels = new VesselProfileRepository_MySQL(new ReferenceRepository(appSettings), new CallarelFileRepository(appSettings), appSettings);
                var ddRepo = new DataDisseminationRepository(appSettings, configurations, null, vessels, new MessageRepository(),
                    new SAMOSDataPackagerV1(vessels, new ObservationParser(configurations)), null);
                // Listening starts before sending so that the mail is captured.
                var mail = receiveOneMail(listener);

                // The day sent is the release's date, which the message stamp just after the
                // release falls in.
                Assert.True(ddRepo.SendDayToSAMOS(released.Date).Result);
                var sent = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(mail.Result)));
                Assert.Equal("samos@dac.test", sent.To.Mailboxes.Single().Address);
                var data = sent.Attachments.OfType<MimePart>().Single(a => a.FileName.EndsWith(".txt"));
                // The attachment holds one line: the date, the time with seconds forced to 00, and
                // the value under designator P with a 0 after it. For example, a stamp at
                // 14:37:12.3 gives HMS:143700.
                Assert.Equal($"YMD:{stamp:yyyyMMdd},HMS:{stamp:HHmm}00,P0:1013.25", new StreamReader(data.Content.Open()).ReadToEnd().Trim());
                listener.Stop();
            }
        }
    }
    /// <summary>
    /// A publish with SAMOS enabled validates the averages it adds, whose text starts System.Web's
    /// runtime: so in the "SystemWeb" collection, hosted as a web app reading this assembly's
    /// configuration (as FsdbSyncTests hosts it, when that has not run first).
    /// </summary>
    [Collection("SystemWeb")]
    public class SamosPublishTests
    {
        [Fact]
        public void PublishBuildsTheSamosAverageOfAPressureField()
        {
            // Sets up the app domain as a hosted web app only if .appPath is not already set.
            // Copying this assembly's config to Web.config in the base directory lets System.Web
            // read the same settings.
            if (AppDomain.CurrentDomain.GetData(".appPath") == null)
            {
                File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config"), true);
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
                AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            }
            // The usings dispose in reverse order, so the repository is closed before the settings
            // are restored and the folder is deleted.
            using (new TestSettings("SubsystemEnabled_SAMOS", "true"))
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out var gll);
                // The Latitude field gets category 10, and the publish with SAMOS enabled is
                // expected to add an average over it.
                var pressure = gll.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Latitude");
                pressure.Category.SelectedRefModel = ReferenceModel.Instance.DataFieldCategories[10];
                WorkingConfigurationTests.Publish(repo, "samos averages");

                // Exactly one derived field must exist after publishing: the average's value
                // field.
                var average = repo.GetCurrentDeviceConfigurationForShip(1).ConfigModels.Values.OfType<DerivedDataFieldDefModel>().Single();
                Assert.Equal("SAMOS-Avg-P0-VALUE", average.DisplayName);
                // The message that owns the average must take its base parameter from the
                // recategorised field, matched by ID.
                Assert.Equal(pressure.ID, ((DerivedMessageDefModel)average.Relationships.Single(r => r.Type == RelationshipType.OwnedBy).RelatedConfigModel)
                    .CalculationParameters.Single(p => p.ParameterBaseDataFieldDef != null).ParameterBaseDataFieldDef.ID);
            }
        }
    }
}
