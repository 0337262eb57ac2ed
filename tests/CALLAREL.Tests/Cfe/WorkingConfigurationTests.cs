using System;
using System.Linq;
using System.Security.Principal;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using Xunit;

namespace CALLAREL.Tests.Cfe
{
    /// <summary>
    /// The configuration editor's jobs on ship 1 of db/callarel.sql, through WorkingConfigurationRepository.
    /// </summary>
    [Collection("Cfe")]
    public class WorkingConfigurationTests
    {
        internal static WorkingConfigurationRepository NewRepository()
        {
            var settings = new AppSettingsRepository();
            var files = new CallarelFileRepository(settings);
            return new WorkingConfigurationRepository(new ReferenceRepository(settings), new FileConfigurationStateManager(settings), settings, files, new DetectedMessageRepository(null));
        }

        [Fact]
        public void BuildSaveValidatePublishAndReadBack()
        {
            using (var repo = NewRepository())
            {
                repo.ClearWorkingConfiguration();
                var reference = ReferenceModel.Instance;

                var device = new StandardPhysicalDeviceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "GPS receiver", SerialNo = "A12", DisplayOrder = 1 };
                device.Type.SelectedRefModel = reference.PhysicalDeviceTypes[1];
                device.Manufacturer.SelectedRefModel = reference.Manufacturers[1];
                device.ModelNo.SelectedRefModel = reference.ModelNos[1];
                repo.AddWorkingConfigModel(device);

                var port = new ComInterfaceModel { ID = Guid.NewGuid(), ShipID = 1, DisplayName = "COM 3", DisplayOrder = 1, IsEnabled = true, ComPort = 3, BaudRate = 4800, DataBits = 8,
                    Parity = reference.Parities[3], StopBits = reference.StopBits[1], FlowControl = reference.FlowControls[1] };
                repo.AddWorkingConfigModel(port);
                // Latitude and longitude from the GLL template, the other fields from a sample
                // sentence without the optional FAA mode indicator (position 7).
                var gll = repo.AddNmeaMessageDef("$GPGLL", "Position", port, new[] { 1, 3 });
                repo.AddMissingDataFieldDefs(gll, "$GPGLL,4916.45,N,12311.12,W,225444,A*1D");
                foreach (var field in gll.DataFieldDefinitions.Where(f => repo.GetWorkingConfigModel(f.ID) == null)) repo.AddWorkingConfigModel(field);
                Assert.Equal(new short[] { 1, 2, 3, 4, 5, 6 }, gll.DataFieldDefinitions.Cast<DelimitedDataFieldDefModel>().Select(f => f.DataFieldPosition).OrderBy(p => p));
                repo.AddDeviceInstallation(new DeviceInstallationModel { DeviceInstallationID = Guid.NewGuid(), SensorInterface = port, PhysicalDevice = device, InstallationDate = DateTime.UtcNow.Date });

                Assert.True(repo.SaveWorkingConfiguration());
                Assert.DoesNotContain(repo.ValidateWorkingConfiguration(), e => e.Level == CALLAREL.Validation.ErrorLevel.Critical);

                repo.PublishWorkingConfiguration("first release", new GenericPrincipal(new GenericIdentity("tester"), null));
                var published = repo.GetCurrentDeviceConfigurationForShip(1);
                var readPort = (ComInterfaceModel)published.ConfigModels[port.ID];
                Assert.Equal(3, readPort.ComPort);
                Assert.Equal(device.ID, ((ConfigModel)readPort.CurrentlyInstalledModel).ID);
                Assert.Equal(gll.DataFieldDefinitions.Count(), readPort.MessageDefinitions.Single().DataFieldDefinitions.Count());
            }
        }
    }
}
