/*
 * Exercises WorkingConfigurationRepository on ship 1. NewRepository wires it to settings-based
 * reference, state and file repositories. BuildConfiguration clears the working configuration and
 * adds a device, a COM port, a GLL definition and an installation, and Publish saves before
 * publishing. The tests validate, publish and read back, republish a calibration file, parse GLL
 * coordinates, save a duplicate name, check a missing setting and round-trip a zip ship export.
 * Sharing the Cfe collection keeps these tests from running in parallel with one another over the
 * one working configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Validation;
using Xunit;

namespace CALLAREL.Tests.Cfe
{
    /// <summary>
    /// The configuration editor's jobs on ship 1 of db/callarel.sql, through WorkingConfigurationRepository.
    /// </summary>
    [Collection("Cfe")]
    public class WorkingConfigurationTests
    {
        /// <summary>
        /// The helpers here are also used by the Fsdb and QAQC tests; callers dispose the
        /// repository.
        /// </summary>
        internal static WorkingConfigurationRepository NewRepository()
        {
            var settings = new AppSettingsRepository();
            var files = new CallarelFileRepository(settings);
            return new WorkingConfigurationRepository(new ReferenceRepository(settings), new FileConfigurationStateManager(settings), settings, files, new DetectedMessageRepository(null));
        }

        /// <summary>
        /// Clears the working configuration, then adds a GPS receiver with a calibration file (of the
        /// given text, else of a new one), a COM port with a GLL definition and the installation of
        /// one on the other.
        /// </summary>
        internal static ComInterfaceModel BuildConfiguration(WorkingConfigurationRepository repo, out NmeaMessageDefModel gll, string calibration = null)
        {
            repo.ClearWorkingConfiguration();
            var reference = ReferenceModel.Instance;
            // Without explicit text the content ends in a new GUID, so each call's file and SHA-1
            // hash differ; passing the same text twice gives identical content, which the
            // republish test relies on.
            var data = Encoding.ASCII.GetBytes(calibration ?? "offset 0.25 " + Guid.NewGuid());
            var file = new CallarelFileModel { CallarelFileID = Guid.NewGuid(), FileName = "cal.txt", FileData = data, FileSize = data.Length, Sha1Hash = ReferenceModel.GetSha1Hash(data), FileStore = CallarelFileStore.None };
            repo.AddOrGetCallarelFile(file, out _);

            var device = new StandardPhysicalDeviceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "GPS receiver", SerialNo = "A12", DisplayOrder = 1 };
            device.Type.SelectedRefModel = reference.PhysicalDeviceTypes[1];
            device.Manufacturer.SelectedRefModel = reference.Manufacturers[1];
            device.ModelNo.SelectedRefModel = reference.ModelNos[1];
            device.PhysicalDeviceCalibrations = new List<PhysicalDeviceCalibrationModel> { new PhysicalDeviceCalibrationModel { DeviceCalibrationID = Guid.NewGuid(), CalibrationDate = DateTime.UtcNow.Date, CalibrationFile = file } };
            repo.AddWorkingConfigModel(device);

            var port = new ComInterfaceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "COM 3", DisplayOrder = 1, IsEnabled = true, ComPort = 3, BaudRate = 4800, DataBits = 8,
                Parity = reference.Parities[3], StopBits = reference.StopBits[1], FlowControl = reference.FlowControls[1] };
            repo.AddWorkingConfigModel(port);
            // Latitude and longitude from the GLL template, the other fields from a sample sentence
            // without the optional FAA mode indicator (position 7).
            gll = repo.AddNmeaMessageDef("$GPGLL", "Position", port, new[] { 1, 3 });
            // The sample's fields are 1 4916.45, 2 N, 3 12311.12, 4 W, 5 225444 and 6 A; with the
            // template's 1 and 3 already present, the first test expects 5 and 6 to be added, four
            // fields in all.
            repo.AddMissingDataFieldDefs(gll, "$GPGLL,4916.45,N,12311.12,W,225444,A*1D");
            // Only field definitions the repository does not yet hold are added, so none is added
            // twice.
            foreach (var field in gll.DataFieldDefinitions.Where(f => repo.GetWorkingConfigModel(f.ID) == null))
                repo.AddWorkingConfigModel(field);
            // The installation links the device to the port, which is how CurrentlyInstalledModel
            // later reaches the device.
            repo.AddDeviceInstallation(new DeviceInstallationModel { DeviceInstallationID = Guid.NewGuid(), SensorInterface = port, PhysicalDevice = device, InstallationDate = DateTime.UtcNow.Date });
            return port;
        }

        internal static void Publish(WorkingConfigurationRepository repo, string description)
        {
            // Publishing follows only a successful save, so a failed save stops the test here.
            Assert.True(repo.SaveWorkingConfiguration());
            repo.PublishWorkingConfiguration(description, new GenericPrincipal(new GenericIdentity("tester"), null));
        }

        [Fact]
        public void BuildSaveValidatePublishAndReadBack()
        {
            using (var repo = NewRepository())
            {
                var port = BuildConfiguration(repo, out var gll);
                // Positions 1 and 3 come from the template and 5 and 6 from the sample; ordered,
                // they must be exactly 1, 3, 5, 6.
                Assert.Equal(new short[] { 1, 3, 5, 6 }, gll.DataFieldDefinitions.Cast<DelimitedDataFieldDefModel>().Select(f => f.DataFieldPosition).OrderBy(p => p));
                // Only errors at Critical level fail this check; lower levels are allowed.
                Assert.Empty(repo.ValidateWorkingConfiguration().Where(e => e.Level == ErrorLevel.Critical));
                Publish(repo, "first release");

                // Read back as published for ship 1, the port is found by the ID it was built
                // with.
                var published = repo.GetCurrentDeviceConfigurationForShip(1);
                var readPort = (ComInterfaceModel)published.ConfigModels[port.ID];
                Assert.Equal(3, readPort.ComPort);
                var device = (PhysicalDeviceModel)readPort.CurrentlyInstalledModel;
                Assert.Equal("cal.txt", device.PhysicalDeviceCalibrations.Single().CalibrationFile.FileName);
                Assert.Equal(4, readPort.MessageDefinitions.Single().DataFieldDefinitions.Count());
            }
        }

        /// <summary>
        /// A published calibration file removed and then added again gets a new id while the
        /// archive holds its content under the first one: the second publish takes the archived file.
        /// </summary>
        [Fact]
        public void RepublishAFileArchivedUnderAnotherId()
        {
            using (var repo = NewRepository())
            {
                string calibration = "offset 0.25 " + Guid.NewGuid();
                // The first build's installed device ID is kept so that device can be found and
                // stripped of its calibration after publishing.
                var first = ((ConfigModel)BuildConfiguration(repo, out _, calibration).CurrentlyInstalledModel).ID;
                Publish(repo, "first release");
                var device = (PhysicalDeviceModel)repo.GetWorkingConfigModel(first);
                // The calibration is removed and saved, so the second build's identical file,
                // under a new ID, has to be matched to the archived one.
                device.PhysicalDeviceCalibrations = new List<PhysicalDeviceCalibrationModel>();
                repo.EditWorkingConfigModel(device);
                Assert.True(repo.SaveWorkingConfiguration());
                // The same calibration text gives the same content and hash, but
                // BuildConfiguration makes a new file ID.
                var port = BuildConfiguration(repo, out _, calibration);
                Publish(repo, "second release");
                device = (PhysicalDeviceModel)((ComInterfaceModel)repo.GetCurrentDeviceConfigurationForShip(1).ConfigModels[port.ID]).CurrentlyInstalledModel;
                Assert.Equal("cal.txt", device.PhysicalDeviceCalibrations.Single().CalibrationFile.FileName);
            }
        }

        /// <summary>
        /// A GLL definition made from the seeded template has no field position conflicts and reads
        /// each coordinate with its hemisphere: 4916.45,N and 12311.12,W are +49.27 and -123.18.
        /// </summary>
        [Fact]
        public void GllFromTheTemplateReadsSignedCoordinates()
        {
            using (var repo = NewRepository())
            {
                BuildConfiguration(repo, out var gll);
                // Positions from the template and the sample must not clash, so no error names a
                // FieldPosition property.
                Assert.DoesNotContain(repo.ValidateWorkingConfiguration(), e => e.PropertyName.EndsWith("FieldPosition"));
                var parser = MessageParser.Create(gll);
                var coordinates = parser.Parse(new MessageObservation(parser.Source, DateTime.UtcNow, "$GPGLL,4916.45,N,12311.12,W,225444,A*1D"))
                    .OfType<CoordinateObservation>().ToDictionary(o => o.CoordinateType, o => o.Value.Value);
                // 4916.45 is 49 degrees 16.45 minutes, 49 + 16.45/60 = 49.27417, positive for N;
                // 12311.12 is 123 + 11.12/60 = 123.18533, negative for W; both are compared to
                // four places.
                Assert.Equal(49.2742, coordinates[CoordinateType.Latitude], 4);
                Assert.Equal(-123.1853, coordinates[CoordinateType.Longitude], 4);
            }
        }

        /// <summary>
        /// A save that commits two devices of one display name reports the collision, yet its
        /// models count as saved: the twin is then deleted and the next save succeeds.
        /// </summary>
        [Fact]
        public void SaveReportingDuplicateDisplayNamesStillCommits()
        {
            using (var repo = NewRepository())
            {
                var reference = ReferenceModel.Instance;
                BuildConfiguration(repo, out _);
                // The twin has the same display name as BuildConfiguration's device, but a
                // different serial number and display order.
                var twin = new StandardPhysicalDeviceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "GPS receiver", SerialNo = "B34", DisplayOrder = 2 };
                twin.Type.SelectedRefModel = reference.PhysicalDeviceTypes[1];
                twin.Manufacturer.SelectedRefModel = reference.Manufacturers[1];
                twin.ModelNo.SelectedRefModel = reference.ModelNos[1];
                repo.AddWorkingConfigModel(twin);
                Assert.Throws<System.Data.Entity.Infrastructure.DbUpdateException>(() => repo.SaveWorkingConfiguration());

                // Deleting the twin removes the collision, so the next save returns true.
                repo.DeleteWorkingConfigModel(repo.GetWorkingConfigModel(twin.ID));
                Assert.True(repo.SaveWorkingConfiguration());
            }
        }

        [Fact]
        public void MissingRequiredSettingIsACriticalError()
        {
            using (var repo = NewRepository())
            {
                var port = BuildConfiguration(repo, out _);
                // Clearing Parity on the port model must show up as a Critical error on that
                // port's Parity property.
                port.Parity = null;
                var errors = repo.ValidateWorkingConfiguration();
                Assert.Contains(errors, e => e.ConfigModelID == port.ID && e.PropertyName == "Parity" && e.Level == ErrorLevel.Critical);
            }
        }
        [Fact]
        public void ZipShipExportedAndImportedIntoAnEmptyWorkingConfiguration()
        {
            Guid portID;
            string zip;
            using (var repo = NewRepository())
            {
                portID = BuildConfiguration(repo, out _).ID;
                Publish(repo, "zip ship release");
                // The export is taken after publishing, then the working configuration is cleared
                // so the import starts from nothing.
                zip = repo.GetZipShip();
                repo.ClearWorkingConfiguration();
                Assert.Empty(repo.WorkingDeviceConfiguration.ConfigModels);

                string feedback = "";
                // feedback is passed by reference and serves as the failure message if the import
                // returns false.
                Assert.True(repo.ImportZipShip(zip, out bool valid, ref feedback), feedback);
                Assert.True(repo.SaveWorkingConfiguration());
            }
            // A new repository is opened to read the saved working configuration.
            using (var repo = NewRepository())
            {
                var port = (ComInterfaceModel)repo.WorkingDeviceConfiguration.ConfigModels[portID];
                var device = (PhysicalDeviceModel)port.CurrentlyInstalledModel;
                var file = device.PhysicalDeviceCalibrations.Single().CalibrationFile;
                // The file data is loaded before its bytes are read; its text must still begin
                // with the calibration prefix BuildConfiguration wrote.
                repo.LoadCallarelFileData(file, true, false);
                Assert.StartsWith("offset 0.25", System.Text.Encoding.ASCII.GetString(file.FileData));
                Assert.Equal(4, port.MessageDefinitions.Single().DataFieldDefinitions.Count());
            }
        }
    }
}
