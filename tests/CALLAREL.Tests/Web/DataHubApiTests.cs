/*
 * Checks the DataHub API's RequestDataSet end to end. The test builds and publishes a
 * configuration in which the GLL latitude field is treated as an atmospheric pressure, and stores
 * one raw GLL message just after the release. It then asks an ApiController, wired to the real
 * repositories, for that field's readings. The single reading must be the number from the
 * message's latitude position.
 */
using System;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.Tests.Cfe;
using CALLAREL.Web.Areas.DataHub.Controllers;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class DataHubApiTests
    {
        /// <summary>
        /// Api/RequestDataSet answers the readings of a data field from the messages stored for
        /// the published configuration.
        /// </summary>
        [Fact]
        public void RequestDataSetAnswersStoredReadingsOfAField()
        {
            NmeaMessageDefModel gll;
            DateTime stamp;
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out gll);
                gll.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Time").TimeFormat = ReferenceModel.Instance.TimeValueFormats[1];
                // The data set holds numeric readings: the latitude field (without its hemisphere) configured as a pressure.
                var latitude = (DelimitedDataFieldDefModel)gll.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Latitude");
                latitude.Category.SelectedRefModel = ReferenceModel.Instance.DataFieldCategories.Values.First(c => c.Name == "Atmospheric Pressure");
                // The longitude field is given LongitudeFormats[2].
                latitude.LatLonDirectionFieldPosition = null;
                gll.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Longitude").LongitudeFormat = ReferenceModel.Instance.LongitudeFormats[2];
                WorkingConfigurationTests.Publish(repo, "data hub api");
                // One second after the release timestamp, so the stored message falls within the
                // published release.
                stamp = repo.GetCurrentConfigurationReleaseForShip(1).ReleaseTimestamp.AddSeconds(1);
            }
            // The field's ID is read from the model after the publish, using its new category
            // name.
            var pressure = gll.DataFieldDefinitions.Single(f => f.Category.SelectedRefModel.Name == "Atmospheric Pressure").ID;
            using (var context = new callarelEntities())
            {
                context.message.Add(new message { message_definition_id = gll.ID, timestamp = stamp, message_value = "$GPGLL,4916.45,N,12311.12,W,225444,A*1D" });
                context.SaveChanges();
            }
            var settings = new AppSettingsRepository();
            var configuration = new DeviceConfigurationRepository(new ReferenceRepository(settings), settings, new CallarelFileRepository(settings));
            // SourceIdExtensions is initialised with the same configuration repository the API
            // uses.
            SourceIdExtensions.Init(() => configuration);
            var api = new ApiController(new DataManagerModel.DataManager(new ObservationRepository(new MessageRepository(), configuration), new SourceRepository(configuration, new ObservationParser(configuration))));

            // The request window runs from one minute before to one minute after the stored
            // message, for the pressure field alone.
            var sets = (ObservationSet[])api.RequestDataSet(new DatasetRequest { StartTime = stamp.AddMinutes(-1), EndTime = stamp.AddMinutes(1), FieldIds = new[] { SourceIdFactory.DataField(pressure, "") } }).Data;

            var reading = (DoubleObservation)sets.Single().Observations.Single();
            // 4916.45 is the text in the message's latitude position, compared to 5 decimal
            // places.
            Assert.Equal(4916.45, reading.Value, 5);
        }
    }
}
