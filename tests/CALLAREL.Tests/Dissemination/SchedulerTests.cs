using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Unity;
using Xunit;

namespace CALLAREL.Tests.Dissemination
{
    public class SchedulerTests
    {
        [Fact]
        public void BackupTaskDumpsTheDatabaseIntoADatedZip()
        {
            using (var settings = new TestSettings("ServerSetupType", "SingleMachine"))
            {
                var container = new UnityContainer();
                CALLAREL.Scheduler.Service.UnityConfig.RegisterTypes(container);
                using (var scheduler = container.Resolve<CALLAREL.Scheduler.Scheduler>())
                {
                    scheduler.Initialize();
                    scheduler.RunTask("Backup");
                }
                // The zip name carries the local date formatted month_day_year, under the
                // Backup\db folder of the settings' own folder.
                using (var zip = ZipFile.OpenRead(Path.Combine(settings.Folder, "Backup", "db", $"backup_{DateTime.Now:MM_dd_yyyy}.zip")))
                using (var dump = new StreamReader(zip.Entries.Single(e => e.Name.EndsWith("_1_with_data.sql")).Open()))
                {
                    Assert.Contains("CREATE TABLE `ship`", dump.ReadToEnd());
                    Assert.Single(zip.Entries, e => e.Name.EndsWith("_2_ignored_tbl_struct_only.sql"));
                }
            }
        }

        [Fact]
        public void MySqlLogMaintTaskGivesMysqladminThePasswordOffItsCommandLine()
        {
            const string mysqladmin = "/tmp/callarel-tests-mysqladmin"; // as App.config names it
            File.WriteAllText(mysqladmin, $"#!/bin/sh\necho \"$* $MYSQL_PWD\" > {mysqladmin}.out\n");
            Process.Start("chmod", "+x " + mysqladmin).WaitForExit();
            using (new TestSettings("ServerSetupType", "SingleMachine"))
            {
                var container = new UnityContainer();
                CALLAREL.Scheduler.Service.UnityConfig.RegisterTypes(container);
                using (var scheduler = container.Resolve<CALLAREL.Scheduler.Scheduler>())
                {
                    scheduler.Initialize();
                    scheduler.RunTask("MySqlLogMaint");
                }
            }
            // Trim drops the newline and the trailing space that an empty variable would leave.
            Assert.Equal("--user=callarel flush-logs callarel", File.ReadAllText(mysqladmin + ".out").Trim());
        }
    }
}
