/*
 * Runs QAQC checks against the test database. RangeCheck inserts a range check definition for a
 * data field, with its parameter, arguments and severity result field. The Configuration proxy
 * hands QAQC.InputManager a device configuration built in memory. Inputs are opened and
 * initialised before observations are processed, and a MessageUpdated handler passes each rating
 * to QualitySQLOutput, whose quality_log row is then read. Other tests seed quality rows directly
 * to check a time source check's compilation, the monitor summary, the SignalR output's parser and
 * the post time series reader.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using CALLAREL.ACQModel;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using CALLAREL.QAQCDataRepositories;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.QAQCManagerModel.Outputs;
using Unity;
using Xunit;
using static CALLAREL.Tests.Acq.AcqModels;

namespace CALLAREL.Tests.Acq
{
    /// <summary>
    /// A stored range check, compiled by QAQC, rating an out-of-range value and logged to quality_log.
    /// </summary>
    public class QaqcTests
    {
        /// <summary>The device configuration repository of a configuration held in memory (only CurrentDeviceConfiguration and GetDeviceConfiguration answer).</summary>
        internal class Configuration : RealProxy
        {
            private readonly DeviceConfigurationModel _model;
            internal Configuration(DeviceConfigurationModel model) : base(typeof(IDeviceConfigurationRepository)) { _model = model; }
            /// <summary>
            /// Every call on the transparent proxy arrives here as a message; the reply carries
            /// _model for the CurrentDeviceConfiguration getter and for GetDeviceConfiguration,
            /// null for every other member, no out arguments, and the caller's call context.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                return new ReturnMessage(call.MethodName == "get_CurrentDeviceConfiguration" || call.MethodName == "GetDeviceConfiguration" ? _model : null, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>A stored range check (0 to 1500, error) on the field.</summary>
        private static Guid RangeCheck(DataFieldDefinitionModel field)
        {
            Guid id = Guid.NewGuid();
            // Only the definition's ID is generated here; the other rows take MySQL's UUID() for
            // their keys, and the definition ID and field ID are written into the SQL text.
            using (var context = new callarelEntities())
                context.Database.ExecuteSqlCommand($@"
                    INSERT INTO quality_definition VALUES ('{id}', 2, '', 'RANGE CHECK', 1, 1, 1, 1, 0, NULL, NULL, NULL);
                    INSERT INTO quality_parameter VALUES (UUID(), 2, '{id}', 'dataFieldID', '{field.ID}', 2);
                    INSERT INTO quality_function_argument VALUES (UUID(), '{id}', 2, 'dataFieldID', 2, NULL),
                      (UUID(), '{id}', 3, '0', 2, 3), (UUID(), '{id}', 4, '1500', 2, 3);
                    INSERT INTO quality_data_field_def (quality_data_field_def_id, ship_id, quality_definition_id, data_field_cat_id,
                      data_field_position, display_name, calc_result_name, units_id, is_eligible_base_field, display_order)
                      VALUES (UUID(), 1, '{id}', 19, 1, 'SEVERITY', 'SEVERITY', 2, 1, 0);");
            // Callers find the compiled quality message and its quality_log rows by this ID.
            return id;
        }

        [Fact]
        public void OutOfRangeValueIsLoggedAsARangeError()
        {
            var port = Port();
            var model = Message(port, new DelimitedMessageDefModel());
            var field = Field(model, 0, "Shortwave Radiation");
            var config = new DeviceConfigurationModel();
            foreach (ConfigModel m in new ConfigModel[] { port, model, field }) config.ConfigModels[m.ID] = m;
            Guid id = RangeCheck(field);

            var devices = (IDeviceConfigurationRepository)new Configuration(config).GetTransparentProxy();
            // The same proxy serves both the definition repository and the input manager, so both
            // see the one configuration.
            var inputs = new QAQC.InputManager(new QAQCDefinitionRepository(new AppSettingsRepository(), devices), devices);
            inputs.Open();
            inputs.Initialize(null);
            var output = new QualitySQLOutput();
            output.Open();
            var rated = new TaskCompletionSource<bool>();
            // Single fails unless exactly one compiled quality message carries the stored check's
            // ID; each of its updates is written through QualitySQLOutput.
            inputs.QualityMessages.Single(q => q.ID == id).MessageUpdated += (s, o) => { output.Write(o, (IConfigurable)s); rated.TrySetResult(true); };
            // 1512.5 is 12.5 above the check's upper bound of 1500, so the value falls outside the
            // range.
            inputs.ProcessMessages(new[] { new MessageObservation(SourceIdFactory.Message(model), DateTime.UtcNow, "1512.5") });
            Assert.True(rated.Task.Wait(TimeSpan.FromSeconds(20)));
            output.Close();
            inputs.Dispose();

            // The one log row for this definition must carry severity 3, the value the failed
            // range check is expected to log.
            using (var context = new callarelEntities())
                Assert.Equal(3, context.quality_log.Single(l => l.quality_definition_id == id).quality_severity_id);
        }

        /// <summary>A time source check, which no input message drives, is compiled and connected to its quality message.</summary>
        [Fact]
        public void ATimeSourceCheckIsCompiled()
        {
            var server = new TimeServerModel { ID = Guid.NewGuid(), ShipID = 1, IpAddress = "127.0.0.1" };
            var config = new DeviceConfigurationModel();
            config.ConfigModels[server.ID] = server;
            Guid id = Guid.NewGuid();
            // @p0 and @p1 take the definition ID and the time server's ID, tying the check to the
            // server held in the in-memory configuration.
            using (var context = new callarelEntities())
                context.Database.ExecuteSqlCommand(@"INSERT INTO quality_definition VALUES (@p0, 7, '', 'TIME SOURCE', 1, 0, 1, 1, 0, NULL, NULL, NULL);
                    INSERT INTO quality_parameter VALUES (UUID(), 15, @p0, 'timesource', @p1, 8);
                    INSERT INTO quality_function_argument VALUES (UUID(), @p0, 16, '1', 74, NULL), (UUID(), @p0, 17, '5', 73, 3);
                    INSERT INTO quality_data_field_def (quality_data_field_def_id, ship_id, quality_definition_id, data_field_cat_id, data_field_position, display_name, calc_result_name, units_id, is_eligible_base_field, display_order)
                      VALUES (UUID(), 1, @p0, 19, 1, 'SEVERITY', 'SEVERITY', 2, 1, 0), (UUID(), 1, @p0, 20, 2, 'OFFSET', 'OFFSET', 2, 1, 1);", id.ToString(), server.ID.ToString());

            var devices = (IDeviceConfigurationRepository)new Configuration(config).GetTransparentProxy();
            var inputs = new QAQC.InputManager(new QAQCDefinitionRepository(new AppSettingsRepository(), devices), devices);
            inputs.Open();
            inputs.Initialize(null);
            // The check has no input message, so its presence among QualityMessages after
            // Initialize is all this test asserts.
            Assert.Contains(inputs.QualityMessages, q => q.ID == id);
            inputs.Dispose();
        }

        /// <summary>
        /// The QAQC monitor's summary lists a live finding (message_id 0, as QAQC logs it) under the
        /// message of its definition's data field, and a timeout's under the message it watches.
        /// </summary>
        [Fact]
        public void SummaryListsALiveFindingUnderItsMessage()
        {
            NmeaMessageDefModel gll;
            using (var repo = Cfe.WorkingConfigurationTests.NewRepository())
            {
                // The configuration is saved so the GLL definition and its fields exist in the
                // database for the summary's lookup.
                Cfe.WorkingConfigurationTests.BuildConfiguration(repo, out gll);
                Assert.True(repo.SaveWorkingConfiguration());
            }
            Guid id = RangeCheck(gll.DataFieldDefinitions.First()), timeout = Guid.NewGuid();
            // @p0 is the range check, @p1 the timeout definition and @p2 the GLL definition the
            // timeout watches; both log rows carry message_id 0, so the summary has to place them
            // through their definitions.
            using (var context = new callarelEntities())
                context.Database.ExecuteSqlCommand(@"INSERT INTO quality_definition VALUES (@p1, 4, '', 'TIMEOUT', 1, 0, 1, 1, 0, NULL, NULL, NULL);
                    INSERT INTO quality_parameter VALUES (UUID(), 8, @p1, 'messageID', @p2, 1);
                    INSERT INTO quality_log (quality_function_id, quality_definition_id, `timestamp`, log_value, quality_severity_id, message_id, message_value)
                    VALUES (2, @p0, UTC_TIMESTAMP(6), '3,4916.45', 3, 0, '4916.45'), (4, @p1, UTC_TIMESTAMP(6), '2', 2, 0, NULL);", id.ToString(), timeout.ToString(), gll.ID.ToString());

            // The window starts an hour back, which takes in both rows stamped with UTC_TIMESTAMP
            // just above.
            var summary = new QAQCMonitorRepository(null, new AppSettingsRepository(), null).GetQaQcSummary(DateTime.UtcNow.AddHours(-1), new Guid[0]);
            // The range check's severity 3 row counts as one error under GLL, reached through its
            // data field, and the timeout's severity 2 row as one warning under the message its
            // parameter names.
            Assert.Equal(1, summary.Single(s => s.quality_definition_id == id && s.message_definition_id == gll.ID).error_count);
            Assert.Equal(1, summary.Single(s => s.quality_definition_id == timeout && s.message_definition_id == gll.ID).warning_count);
        }

        [Fact]
        public void QaqcServiceHubOutputParsesAQualityMessage()
        {
            var model = Message(Port(), new DelimitedMessageDefModel());
            var field = Field(model, 0, "Shortwave Radiation");
            var config = new DeviceConfigurationModel();
            foreach (ConfigModel m in new ConfigModel[] { model, field }) config.ConfigModels[m.ID] = m;
            Guid id = RangeCheck(field);
            var container = new UnityContainer();
            CALLAREL.QAQC.Service.UnityConfig.RegisterTypes(container);
            // The proxy is registered after RegisterTypes, so the output resolved next is built
            // with the in-memory configuration.
            container.RegisterInstance((IDeviceConfigurationRepository)new Configuration(config).GetTransparentProxy());
            var output = container.Resolve<CALLAREL.ACQModel.Outputs.IOutput>("Output_QualitySignalR");
            // The parser is a private field, read by reflection so parsing can be checked on its
            // own.
            var parser = (IObservationParser)typeof(QualitySignalROutput).GetField("_parser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(output);
            // The source is built from the range check's ID, so the sentence is parsed as that
            // check's quality message; exactly one non-error observation, valued 3, is expected.
            var quality = parser.Parse(new MessageObservation(SourceIdFactory.Message(id, ""), DateTime.UtcNow, "$QAQC,3,1512.5"));
            Assert.Equal("3", quality.Single(o => !o.IsError).AsValueString);
        }

        [Fact]
        public void PostTimeSeriesReadsTheLoggedMessagesOfADayWhoseFirstReleaseIsWithinIt()
        {
            var model = Message(Port(), new DelimitedMessageDefModel());
            var field = Field(model, 0, "Shortwave Radiation");
            // The release time matches the configuration_xml_release row inserted below, and the
            // message at 12:00 falls later on the same day.
            var config = new DeviceConfigurationModel { ReleaseTimestamp = new DateTime(2000, 1, 5, 10, 0, 0) };
            foreach (ConfigModel m in new ConfigModel[] { model, field }) config.ConfigModels[m.ID] = m;
            using (var context = new callarelEntities())
                context.Database.ExecuteSqlCommand(@"
                    INSERT INTO configuration_xml_release (xml_release_id, ship_id, release_timestamp, config_xml_schema_def_id) VALUES (UUID(), 1, '2000-01-05 10:00', 1);
                    INSERT INTO message (`timestamp`, message_definition_id, message_value) VALUES ('2000-01-05 12:00', @p0, '512.5,301.25');", model.ID.ToString());

            var devices = (IDeviceConfigurationRepository)new Configuration(config).GetTransparentProxy();
            // Field position 0 of the logged value 512.5,301.25 gives the 512.5 that Single
            // expects.
            var values = new PostTimeSeriesRepository(devices, null, null, null).GetDataFieldValuesForDay(new DateTime(2000, 1, 5), field.ID);
            // The release row is removed before the assertion so a failure still keeps it out of
            // later tests.
            using (var context = new callarelEntities())
                context.Database.ExecuteSqlCommand("DELETE FROM configuration_xml_release WHERE release_timestamp = '2000-01-05 10:00'");
            Assert.Equal(512.5m, values.Single().Value);
        }
    }
}
