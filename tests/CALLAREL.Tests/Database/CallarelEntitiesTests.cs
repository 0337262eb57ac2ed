/*
 * Exercises callarelEntities against a database in three tests. One writes rows through several
 * mapped relations and reads them back in a fresh context. One round-trips insert, update and
 * delete for four entity types with different key kinds. One calls stored procedures, including
 * one reached through a MySqlConnection built from the same connection string. Each step opens its
 * own context, so reads come from the database rather than from tracked entities. The tests rely
 * on seeded rows: ship 1, the admin user and its roles, manufacturer 1 and the units reference
 * data.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Linq;
using CALLAREL.LORRAZO.DAL;
using MySql.Data.MySqlClient;
using Xunit;

namespace CALLAREL.Tests.Dal
{
    /// <summary>
    /// callarelEntities against db/callarel.sql on the local MariaDB (connection string in App.config).
    /// </summary>
    public class CallarelEntitiesTests
    {
        [Fact]
        public void ReadsTheMappedRelationKinds()
        {
            var interfaceId = Guid.NewGuid();
            var parentId = Guid.NewGuid();
            using (var ctx = new callarelEntities())
            {
                // Ship 1 must already exist; country and country1 are two separate references from
                // ship to the same table, each given its own new row.
                var ship = ctx.ship.Find(1);
                ship.country = new country { country_name = "Recruiting " + interfaceId };
                ship.country1 = new country { country_name = "Operating " + interfaceId };
                var sensor = new sensor_interface { sensor_interface_id = interfaceId, ship_id = 1, sensor_interface_type_id = 1, display_name = "SI " + interfaceId,
                    com_interface = new com_interface { com_port = 7, baud_rate = 4800, data_bits = 8, parity_id = 3, stop_bits_id = 1, flow_control_id = 1 } };
                var message = new message_definition { message_definition_id = Guid.NewGuid(), message_type_id = 2, ship_id = 1, display_name = "MD " + interfaceId, termination_character_id = 10 };
                // ascii_character1 is a collection separate from the ascii_character reference
                // that termination_character_id sets. The asserts below tell the two apart by the
                // names they expect.
                message.ascii_character1.Add(ctx.ascii_character.Find(44));
                sensor.message_definition.Add(message);
                ctx.sensor_interface.Add(sensor);
                var parent = new physical_device { physical_device_id = parentId, ship_id = 1, display_name = "PD " + parentId, physical_device_type_id = 1, manufacturer_id = 1, model_id = 1 };
                // physical_device1 is the children collection. Adding the child through it sets
                // the child's parent_physical_device_id, which the query below filters on.
                parent.physical_device1.Add(new physical_device { physical_device_id = Guid.NewGuid(), ship_id = 1, display_name = "PD child " + parentId, physical_device_type_id = 1, manufacturer_id = 1, model_id = 1 });
                ctx.physical_device.Add(parent);
                ctx.SaveChanges();
            }

            using (var ctx = new callarelEntities())
            {
                // Both references to country are loaded with Include, so each name is read from
                // its own row.
                var ship = ctx.ship.Include(s => s.country).Include(s => s.country1).Single(s => s.ship_id == 1);
                Assert.Equal("Recruiting " + interfaceId, ship.country.country_name);
                Assert.Equal("Operating " + interfaceId, ship.country1.country_name);

                var sensor = ctx.sensor_interface.Include(i => i.com_interface).Include(i => i.message_definition.Select(m => m.ascii_character1))
                    .Single(i => i.sensor_interface_id == interfaceId);
                Assert.Equal(7, sensor.com_interface.com_port);
                Assert.Equal(",", sensor.message_definition.Single().ascii_character1.Single().character_name);
                Assert.Equal("LF", sensor.message_definition.Single().ascii_character.character_name);

                // physical_device2 is the parent reference, the other side of physical_device1.
                var child = ctx.physical_device.Include(p => p.physical_device2).Single(p => p.parent_physical_device_id == parentId);
                Assert.Equal("PD " + parentId, child.physical_device2.display_name);

                // The admin user's roles are reached through the user_role join rows and sorted by
                // name, so the assert does not depend on row order.
                var admin = ctx.users.Include(u => u.user_role.Select(r => r.role)).Single(u => u.user_name == "admin");
                Assert.Equal(new[] { "Administrator", "Developer", "System" }, admin.user_role.Select(r => r.role.role_name).OrderBy(n => n));
                // The chain goes from manufacturer to its model and back to that model's
                // manufacturer, ending on manufacturer 1's own name.
                Assert.Equal("Other", ctx.manufacturers.Find(1).model.manufacturer.manufacturer_name);

                // clear_working_configuration removes the sensor interface and device trees for
                // ship 1, which also cleans up the rows this test added.
                ctx.clear_working_configuration(1);
                Assert.False(ctx.sensor_interface.Any(i => i.sensor_interface_id == interfaceId) || ctx.physical_device.Any(p => p.physical_device_id == parentId));
            }
        }

        [Fact]
        public void InsertsUpdatesAndDeletesEachKeyKind()
        {
            // Four kinds of key are covered: a Guid set by the client, store-generated ids on
            // netcdf_export_queue and message, and a string key on app_settings.
            RoundTrip(new user_geographic_point { user_geographic_point_id = Guid.NewGuid(), latitude = 1 }, e => e.user_geographic_point_id, e => e.latitude = 2, e => e.latitude == 2);
            RoundTrip(new netcdf_export_queue { netcdf_export_status_id = 1, netcdf_export_type_id = 1, netcdf_export_format_id = 1, output_file = "a" },
                e => e.netcdf_export_queue_id, e => e.output_file = "b", e => e.output_file == "b");
            RoundTrip(new message { message_definition_id = Guid.NewGuid(), timestamp = DateTime.UtcNow, message_value = "a" }, e => e.message_id, e => e.message_value = "b", e => e.message_value == "b");
            RoundTrip(new app_settings { setting_key = "Test." + Guid.NewGuid(), setting_value = "a" }, e => e.setting_key, e => e.setting_value = "b", e => e.setting_value == "b");
        }

        /// <summary>
        /// Each step uses a new context, so Find reads from the database instead of returning the
        /// entity already tracked.
        /// </summary>
        private static void RoundTrip<T>(T entity, Func<T, object> key, Action<T> change, Func<T, bool> changed) where T : class
        {
            using (var ctx = new callarelEntities())
            {
                ctx.Set<T>().Add(entity);
                ctx.SaveChanges();
            }
            // A store-generated key left at 0 would mean the inserted id was never written back to
            // the entity.
            Assert.NotEqual("0", Convert.ToString(key(entity)));
            using (var ctx = new callarelEntities())
            {
                change(ctx.Set<T>().Find(key(entity)));
                ctx.SaveChanges();
            }
            using (var ctx = new callarelEntities())
            {
                var stored = ctx.Set<T>().Find(key(entity));
                Assert.True(changed(stored));
                ctx.Set<T>().Remove(stored);
                ctx.SaveChanges();
            }
            using (var ctx = new callarelEntities())
                Assert.Null(ctx.Set<T>().Find(key(entity)));
        }

        [Fact]
        public void CallsStoredProcedures()
        {
            var definitionId = Guid.NewGuid();
            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            decimal firstId;
            using (var ctx = new callarelEntities())
            {
                // Three messages are added at start plus 0, 1 and 2 minutes.
                for (int i = 0; i < 3; i++)
                    ctx.message.Add(new message { message_definition_id = definitionId, timestamp = start.AddMinutes(i), message_value = "m" + i });
                ctx.SaveChanges();

                // The window opens 30 s after start, so m0, at start, is left out and only m1 and
                // m2 come back.
                var messages = ctx.get_messages(messageDefId: definitionId.ToString("D"), start_timestamp: start.AddSeconds(30), end_timestamp: start.AddHours(1)).ToArray();
                Assert.Equal(new[] { "m1", "m2" }, messages.Select(m => m.message_value));
                Assert.Equal(6, ctx.get_reference_id_from_user_value("units", "knot").FirstOrDefault());
                // An unknown value yields no rows, so FirstOrDefault gives null.
                Assert.Null(ctx.get_reference_id_from_user_value("units", "no such unit").FirstOrDefault());
                // The smallest of the three new ids serves as the base for the token checks below.
                firstId = ctx.message.Where(m => m.message_definition_id == definitionId).Min(m => m.message_id);
            }

            // 071 MessageQualityRepository reads the messages after a token and the next token this way.
            var connStr = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
            // Skips the 27-character "provider connection string=" marker plus the opening quote;
            // the closing quote is dropped on the next line.
            connStr = connStr.Substring(connStr.IndexOf("provider connection string=", StringComparison.Ordinal) + 28);
            using (var conn = new MySqlConnection(connStr.Substring(0, connStr.Length - 1)))
            {
                conn.Open();
                var cmd = new MySqlCommand("get_qaqc_messages", conn) { CommandType = CommandType.StoredProcedure };
                // The token firstId - 1 starts the read at firstId. Take 2 returns m0 and one more
                // row, and the third Read returns false.
                cmd.Parameters.Add(new MySqlParameter("processed_token_in", (firstId - 1).ToString()));
                cmd.Parameters.Add(new MySqlParameter("take_limit_in", 2));
                cmd.Parameters.Add(new MySqlParameter("new_token_out", MySqlDbType.String) { Direction = ParameterDirection.Output });
                using (var reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("m0", reader["message_value"]);
                    Assert.True(reader.Read());
                    Assert.False(reader.Read());
                }
                // After two rows the new token equals firstId + 1, the id of the last row returned
                // when the three ids are consecutive.
                Assert.Equal((firstId + 1).ToString(), cmd.Parameters["@new_token_out"].Value.ToString());
            }
        }
    }
}
