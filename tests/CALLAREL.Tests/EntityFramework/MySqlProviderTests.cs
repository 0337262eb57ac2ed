/*
 * Runs EF6 LINQ queries, saves and raw SQL through EfTestContext against a MySQL-compatible
 * database, and compares the results with the seeded rows, one query shape per test. xUnit builds
 * a new instance for each test, so the constructor's EfDatabase.Reset puts the data back before
 * every test and no test's writes reach another. Most tests go through With, which opens a
 * context, runs the lambda and disposes the context. The lambda therefore materializes its result
 * with ToList, Single, Count and the like. Navigation properties read afterwards hold only what
 * Include or the query itself loaded.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CALLAREL.Tests.EntityFramework
{
    /// <summary>EF6 through the MySql.Data.EntityFramework stand-in against MariaDB, one query shape per test.</summary>
    public class MySqlProviderTests
    {
        /// <summary>
        /// The target of the member-init projection, and of SqlQuery&lt;Summary&gt;, which maps
        /// result columns to these properties by their aliases Name, Count and Top.
        /// </summary>
        public class Summary { public string Name { get; set; } public int Count { get; set; } public double Top { get; set; } }

        public MySqlProviderTests() => EfDatabase.Reset();

        private static T With<T>(Func<EfTestContext, T> query)
        {
            // The context is disposed as soon as query returns. An IQueryable returned without
            // being enumerated would then point at a disposed context.
            using (var ctx = new EfTestContext()) return query(ctx);
        }

        [Fact]
        public void IncludeLoadsReferenceCollectionMultiLevelAndManyToMany()
        {
            // Include of several collections is a UNION ALL whose widened columns the reader converts back
            var users = With(c => c.users.Include(u => u.devices.Select(d => d.readings)).Include(u => u.roles).OrderBy(u => u.name).ToList());
            // Each entry reads name:devices:readings across those devices:roles. The first user's
            // 2:4:2 shows that the multi-level Include and the many-to-many Include both filled
            // their collections.
            Assert.Equal(new[] { "Ann:2:4:2", "bob_smith:1:1:1" },
                users.Select(u => $"{u.name}:{u.devices.Count}:{u.devices.Sum(d => d.readings.Count)}:{u.roles.Count}"));
            // A two-hop reference Include loads each reading's device and that device's user in
            // the same query.
            var readings = With(c => c.reading.Include(r => r.device.user).OrderBy(r => r.reading_id).ToList());
            Assert.Equal(new[] { "Ann", "Ann", "Ann", "Ann", "bob_smith" }, readings.Select(r => r.device.user.name));
            Assert.Equal(200, readings.Last().quality);
        }

        [Fact]
        public void PagingIsLimitOffsetAlsoUnderJoinsAndAggregates()
        {
            // Ordered by timestamp, Skip(1).Take(2) keeps the second and third readings, 2.5 and
            // 3.5. The next query uses Skip without Take, which needs an offset with no row limit,
            // and returns the fourth and fifth readings.
            Assert.Equal(new[] { 2.5, 3.5 }, With(c => c.reading.OrderBy(r => r.timestamp).Skip(1).Take(2).Select(r => r.value).ToList()));
            Assert.Equal(new[] { 10.0, 20 }, With(c => c.reading.OrderBy(r => r.timestamp).Skip(3).Select(r => r.value).ToList()));
            // The page has to be applied before Max. Max over the two earliest timestamps is the
            // second one, while Max over all readings would give the latest timestamp.
            Assert.Equal(new DateTime(2024, 3, 1, 0, 0, 2),
                With(c => c.reading.OrderBy(r => r.timestamp).Select(r => r.timestamp).Skip(0).Take(2).Max()));
            Assert.Equal(new[] { 2.5, 3.5 }, With(c =>
            {
                // ids stays an IQueryable, so the paged subquery is composed into the join on the
                // server. The values are sorted on the client because the join gives no row order.
                var ids = c.reading.OrderBy(r => r.timestamp).Skip(1).Take(2).Select(r => r.reading_id);
                return c.reading.Join(ids, r => r.reading_id, i => i, (r, i) => r.value).ToList().OrderBy(v => v).ToList();
            }));
        }

        [Fact]
        public void AggregatesAndQuantifiersFollowNavigationHops()
        {
            // The count filters through two navigation hops, reading to device to user. The first
            // user's devices hold 4 readings.
            Assert.Equal(4, With(c => c.reading.Count(r => r.device.user.name == "Ann")));
            Assert.Equal(1.5, With(c => c.reading.Min(r => r.value)));
            Assert.True(With(c => c.users.Any(u => u.devices.Any(d => d.source == "gyro"))));
            Assert.False(With(c => c.users.All(u => u.active)));
            // Counts per device in device_id order: device 1 has 3 readings, and devices 2 and 3
            // have one each.
            Assert.Equal(new[] { 3, 1, 1 }, With(c => c.reading.GroupBy(r => r.device_id).OrderBy(g => g.Key).Select(g => g.Count()).ToList()));
        }

        [Fact]
        public void PredicatesBecomeInLikeLowerTrimNullAndEnumTests()
        {
            var ids = new List<int> { 1, 3 };
            var guids = new List<Guid> { EfDatabase.Bob, Guid.Empty };
            // A captured List<int> with Contains becomes an IN over device_id.
            Assert.Equal(new[] { "gps", "gyro" }, With(c => c.device.Where(d => ids.Contains(d.device_id)).OrderBy(d => d.device_id).Select(d => d.source).ToList()));
            // Contains over a Guid list works the same way on the user key. Single throws unless
            // exactly one user matches.
            Assert.Equal("bob_smith", With(c => c.users.Single(u => guids.Contains(u.Id)).name));
            // % and _ in the searched text match only themselves, as constants and as parameters
            string underscore = "b_s", percent = "b%s";
            // Expected counts in order: "d%" matches only the source that ends in those two
            // literal characters; "b_s" matches the second user's name literally; "b%s" matches
            // nothing; "wi" prefixes one source; and "A_n" would match the first user's name only
            // if _ acted as a wildcard, so it gives 0.
            Assert.Equal(new[] { 1, 1, 0, 1, 0 }, With(c => new[]
            {
                c.device.Count(d => d.source.EndsWith("d%")), c.users.Count(u => u.name.Contains(underscore)),
                c.users.Count(u => u.name.Contains(percent)), c.device.Count(d => d.source.StartsWith("wi")), c.users.Count(u => u.name.Contains("A_n")),
            }));
            // ToLower, Trim and a bool column are combined in one predicate, and all three must
            // translate for the single match to be counted.
            Assert.Equal(1, With(c => c.users.Count(u => u.name.ToLower() == "ann" && u.note.Trim() == "Admin" && u.active)));
            // A comparison with null must become IS NULL. An = NULL comparison would match no row,
            // and Single would then throw.
            Assert.Equal("bob_smith", With(c => c.users.Single(u => u.note == null).name));
            var high = Level.High;
            // The enum comes from a captured variable and is also compared through an int cast.
            // Single matches only if Level.High is stored as 2.
            Assert.Equal("Ann", With(c => c.users.Single(u => u.level == high && (int)u.level == 2).name));
        }

        [Fact]
        public void MemberInitProjectionJoinsAndCorrelatesSubqueries()
        {
            // One projection concatenates strings across a navigation, counts a correlated
            // collection and takes the top value through a correlated ordered FirstOrDefault.
            var rows = With(c => c.device.OrderBy(d => d.device_id).Select(d => new Summary
            {
                Name = d.source + "/" + d.user.name, Count = d.readings.Count(),
                Top = d.readings.OrderByDescending(r => r.value).Select(r => r.value).FirstOrDefault(),
            }).ToList());
            // Rows in device_id order: "gps" has 3 readings with a top value of 3.5, and each of
            // the other two devices has a single reading.
            Assert.Equal(new[] { "gps/Ann:3:3.5", "wind%/Ann:1:10", "gyro/bob_smith:1:20" }, rows.Select(r => $"{r.Name}:{r.Count}:{r.Top}"));
        }

        [Fact]
        public void InsertReadsBackGeneratedKeysOfEveryKeyType()
        {
            // Only reading is added to the context below. Its device and user, and the new role
            // reached through user.roles, are inserted with it by following the navigation
            // properties.
            var user = new user { Id = Guid.NewGuid(), name = "Cy", level = Level.Low, timestamp = DateTime.Today, active = true };
            var reading = new reading { device = new device { user = user, source = "echo" }, value = 7, timestamp = DateTime.Today, quality = 250, raw = new byte[] { 1, 2, 3 } };
            var role = new role { name = "guest" };
            var log = new log { message = "hi" };
            With(c =>
            {
                // The admin role is queried through this same context, so it is tracked as an
                // existing row and only its user_role link is inserted.
                user.roles = new List<role> { role, c.roles.Single(r => r.name == "admin") };
                c.reading.Add(reading);
                c.log.Add(log);
                return c.SaveChanges();
            });
            // Each generated key is read back into the entity after the insert. The expected
            // values follow from the seeded rows and from each table's auto-increment start.
            Assert.Equal(4, reading.device.device_id);        // INT
            Assert.Equal(5000000005m, reading.reading_id);    // BIGINT UNSIGNED as decimal
            Assert.Equal((short)3, role.role_id);             // SMALLINT
            Assert.Equal(3000000000L, log.log_id);            // BIGINT
            // The reading is reloaded in a fresh context, which proves that the byte array and
            // both many-to-many links reached the database.
            var back = With(c => c.reading.Include(r => r.device.user.roles).Single(r => r.reading_id == reading.reading_id));
            Assert.Equal(new byte[] { 1, 2, 3 }, back.raw);
            Assert.Equal(new[] { "admin", "guest" }, back.device.user.roles.Select(r => r.name).OrderBy(n => n));
        }

        [Fact]
        public void UpdateAndDeleteWriteThroughTheKey()
        {
            With(c =>
            {
                // Changing a tracked entity becomes an UPDATE by its key when SaveChanges runs.
                c.reading.Single(r => r.value == 10).value = 21;
                // The second user is loaded together with roles, devices and readings, so Clear
                // deletes its user_role rows and RemoveRange can reach every dependent row before
                // the user itself is removed.
                var bob = c.users.Include(u => u.roles).Include(u => u.devices.Select(d => d.readings)).Single(u => u.Id == EfDatabase.Bob);
                bob.roles.Clear();
                c.reading.RemoveRange(bob.devices.SelectMany(d => d.readings).ToList());
                c.device.RemoveRange(bob.devices.ToList());
                c.users.Remove(bob);
                return c.SaveChanges();
            });
            // The reading of 10 now reads 21, and the second user's reading of 20 is gone.
            Assert.Equal(new[] { 1.5, 2.5, 3.5, 21 }, With(c => c.reading.OrderBy(r => r.value).Select(r => r.value).ToList()));
            Assert.Equal(new[] { "Ann" }, With(c => c.users.Select(u => u.name).ToList()));
            // Clearing the second user's roles leaves 2 link rows, the first user's.
            Assert.Equal(2, With(c => c.Database.SqlQuery<int>("SELECT COUNT(*) FROM user_role").Single()));
        }

        [Fact]
        public void RawSqlQueriesCommandsAndLogRunThroughTheContext()
        {
            var log = new List<string>();
            With(c =>
            {
                // Log receives each SQL text the context sends. The check after the block finds
                // the generated SQL for the LINQ Count, with EF's Extent1 alias.
                c.Database.Log = log.Add;
                // A count of 6 tables in the test schema.
                Assert.Equal(6, c.Database.SqlQuery<int>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'callarel_eftest'").Single());
                // {0} becomes a command parameter, and the columns bind to Summary by their
                // aliases. device_id > 1 leaves devices 2 and 3.
                Assert.Equal(new[] { "wind%2", "gyro3" },
                    c.Database.SqlQuery<Summary>("SELECT `source` AS Name, device_id AS Count, 0 AS Top FROM device WHERE device_id > {0}", 1).Select(s => s.Name + s.Count));
                // ExecuteSqlCommand returns the number of affected rows: the 2 user_role rows that
                // hold role 2.
                Assert.Equal(2, c.Database.ExecuteSqlCommand("DELETE FROM user_role WHERE role_id = {0}", 2));
                return c.users.Count(u => u.name == "Ann");
            });
            Assert.Contains(log, l => l.Contains("FROM `user` AS `Extent1`"));
        }

        [Fact]
        public async Task AsyncQueriesAndSaveChangesComplete()
        {
            // A plain using block replaces With here because the body awaits. The context stays
            // open until SaveChangesAsync has finished.
            using (var c = new EfTestContext())
            {
                Assert.Equal(5, (await c.reading.Where(r => r.value > 1).ToListAsync()).Count);
                var ann = await c.users.FirstOrDefaultAsync(u => u.name == "Ann");
                ann.note = "async";
                c.log.Add(new log { message = "async" });
                // The 2 changes are the UPDATE of the note and the INSERT of the log row.
                Assert.Equal(2, await c.SaveChangesAsync());
            }
            // Find on the primary key in a fresh context reads back the saved note.
            Assert.Equal("async", With(c => c.users.Find(EfDatabase.Ann).note));
        }

        [Fact]
        public void LazyLoadingRunsWhileAResultIsBeingRead()
        {
            // MySQL allows one open reader per connection: results are buffered before lazy loads query again
            Assert.Equal(5, With(c =>
            {
                var n = 0;
                // Each access to u.devices and d.readings inside the loops starts a lazy load. The
                // sum, 5, is every reading.
                foreach (var u in c.users) foreach (var d in u.devices) n += d.readings.Count;
                return n;
            }));
        }
    }
}
