/*
 * Defines an Entity Framework code-first model over a separate MySQL test database, plus the
 * script that recreates it with known rows. The context neither creates nor checks the database,
 * so EfDatabase.Reset must run before a context is used, and the model's mappings rely on the
 * column types the script creates. Users own devices, devices own readings, and users and roles
 * are linked many-to-many through user_role.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using MySql.Data.MySqlClient;

namespace CALLAREL.Tests.EntityFramework
{
    // A small code-first model over database callarel_eftest, in the style of the DAL: keys <table>_id,
    // Guid keys as CHAR(36), BIGINT UNSIGNED keys as decimal, reserved words as table and column names.
    public enum Level { Low = 1, High = 2 }

    /// <summary>
    /// Its key is Id, which EF's default key convention finds. The other entities use class name
    /// plus _id, which OnModelCreating makes keys.
    /// </summary>
    public class user
    {
        public Guid Id { get; set; }
        public string name { get; set; }
        public Level level { get; set; }
        public DateTime timestamp { get; set; }
        public bool active { get; set; }
        public string note { get; set; }
        public virtual ICollection<device> devices { get; set; }
        public virtual ICollection<role> roles { get; set; }
    }

    public class role
    {
        public short role_id { get; set; }
        public string name { get; set; }
        public virtual ICollection<user> users { get; set; }
    }

    public class device
    {
        public int device_id { get; set; }
        public Guid user_id { get; set; }
        public string source { get; set; }
        public virtual user user { get; set; }
        public virtual ICollection<reading> readings { get; set; }
    }

    public class reading
    {
        /// <summary>
        /// Maps the BIGINT UNSIGNED key. All decimals get precision 20 and scale 0 in
        /// OnModelCreating.
        /// </summary>
        public decimal reading_id { get; set; }
        public int device_id { get; set; }
        public double value { get; set; }
        public DateTime timestamp { get; set; }
        public byte quality { get; set; }
        public byte[] raw { get; set; }
        public virtual device device { get; set; }
    }

    public class log
    {
        public long log_id { get; set; }
        public string message { get; set; }
    }

    [DbConfigurationType(typeof(MySql.Data.EntityFramework.MySqlEFConfiguration))]
    public class EfTestContext : DbContext
    {
        /// <summary>
        /// Names no database, so Reset can connect before callarel_eftest exists. Each context
        /// appends the database itself.
        /// </summary>
        public const string Server = "server=127.0.0.1;port=3306;user id=callarel;password=callarel;";

        /// <summary>
        /// A null initializer stops EF from creating or checking the database; Reset builds the
        /// schema instead.
        /// </summary>
        static EfTestContext() => System.Data.Entity.Database.SetInitializer<EfTestContext>(null);

        /// <summary>
        /// The true flag makes the context dispose the connection it is given.
        /// </summary>
        public EfTestContext() : base(new MySqlConnection(Server + "database=callarel_eftest"), true) { }

        public DbSet<user> users { get; set; }
        public DbSet<role> roles { get; set; }
        public DbSet<device> device { get; set; }
        public DbSet<reading> reading { get; set; }
        public DbSet<log> log { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Any property named after its class plus _id is a key. For example, device.device_id
            // is a key, while device.user_id is not, because its class is device.
            modelBuilder.Properties().Where(p => p.Name == p.DeclaringType.Name + "_id").Configure(p => p.IsKey());
            modelBuilder.Properties<decimal>().Configure(p => p.HasPrecision(20, 0));
            // The key comes from AUTO_INCREMENT, whose counter the script starts above the Int32
            // range.
            modelBuilder.Entity<reading>().Property(r => r.reading_id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // device.user_id, a Guid stored as CHAR(36), is the required foreign key to its user.
            modelBuilder.Entity<device>().HasRequired(d => d.user).WithMany(u => u.devices).HasForeignKey(d => d.user_id);
            // The join table and its column names match the script.
            modelBuilder.Entity<user>().HasMany(u => u.roles).WithMany(r => r.users)
                .Map(m => m.ToTable("user_role").MapLeftKey("user_id").MapRightKey("role_id"));
        }
    }

    /// <summary>Creates database callarel_eftest afresh with two users, their devices, readings and roles.</summary>
    public static class EfDatabase
    {
        /// <summary>
        /// Fixed IDs so that tests can refer to the two seeded users.
        /// </summary>
        public static readonly Guid Ann = new Guid("0a0a0a0a-0000-0000-0000-00000000000a"), Bob = new Guid("0b0b0b0b-0000-0000-0000-00000000000b");

        public static void Reset()
        {
            using (var c = new MySqlConnection(EfTestContext.Server))
            {
                c.Open();
                // Runs as one batch. The reading and log counters start above the Int32 range. The
                // seed includes a note with surrounding spaces, a source containing a percent
                // sign, a NULL note and a quality of 200. Devices get IDs 1 to 3 in insert order,
                // so Ann's gps device owns three readings, her second device owns one, and Bob's
                // gyro owns one.
                new MySqlCommand(@"DROP DATABASE IF EXISTS callarel_eftest; CREATE DATABASE callarel_eftest; USE callarel_eftest;
CREATE TABLE `user` (Id CHAR(36) PRIMARY KEY, name VARCHAR(64) NOT NULL, `level` INT NOT NULL, `timestamp` DATETIME NOT NULL,
  active TINYINT(1) NOT NULL, note TEXT NULL);
CREATE TABLE role (role_id SMALLINT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(32) NOT NULL);
CREATE TABLE user_role (user_id CHAR(36) NOT NULL, role_id SMALLINT NOT NULL, PRIMARY KEY (user_id, role_id));
CREATE TABLE device (device_id INT AUTO_INCREMENT PRIMARY KEY, user_id CHAR(36) NOT NULL, `source` VARCHAR(64) NOT NULL);
CREATE TABLE reading (reading_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY, device_id INT NOT NULL, `value` DOUBLE NOT NULL,
  `timestamp` DATETIME NOT NULL, quality TINYINT UNSIGNED NOT NULL, raw LONGBLOB NULL) AUTO_INCREMENT = 5000000000;
CREATE TABLE log (log_id BIGINT AUTO_INCREMENT PRIMARY KEY, message TEXT NOT NULL) AUTO_INCREMENT = 3000000000;
INSERT INTO `user` VALUES (@ann, 'Ann', 2, '2024-01-01', 1, '  Admin  '), (@bob, 'bob_smith', 1, '2024-02-01', 0, NULL);
INSERT INTO role (name) VALUES ('admin'), ('crew');
INSERT INTO user_role VALUES (@ann, 1), (@ann, 2), (@bob, 2);
INSERT INTO device (user_id, `source`) VALUES (@ann, 'gps'), (@ann, 'wind%'), (@bob, 'gyro');
INSERT INTO reading (device_id, `value`, `timestamp`, quality) VALUES (1, 1.5, '2024-03-01 00:00:01', 1), (1, 2.5, '2024-03-01 00:00:02', 2),
  (1, 3.5, '2024-03-01 00:00:03', 3), (2, 10, '2024-03-01 00:00:04', 1), (3, 20, '2024-03-01 00:00:05', 200);", c)
                { Parameters = { new MySqlParameter("ann", Ann), new MySqlParameter("bob", Bob) } }.ExecuteNonQuery();
            }
        }
    }
}
