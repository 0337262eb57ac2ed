using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ConfigZip;
using CALLAREL.FileRepository;
using CALLAREL.LORRAZO.DAL;
using Xunit;

namespace CALLAREL.Tests.Cfe
{
    /// <summary>
    /// Ship to shore release sync. Both sides share the test database, so the shore's lack of the
    /// pushed release is made by deleting it after the push is built. The shore side runs as a web
    /// app, which must be set up before anything starts System.Web's runtime, so this collection
    /// runs ahead of "SystemWeb"; the process then reads its configuration from that Web.config.
    /// </summary>
    [Collection("FsdbSync")]
    public class FsdbSyncTests
    {
        [Fact]
        public void PushBuiltOnTheShipIsImportedOnTheShore()
        {
            // Hosted as the shore web app (the AppDomain data Mono's ASP.NET host sets), whose
            // Web.config is this test assembly's configuration with this machine as a deployed server.
            var web = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            web.Root.Element("validCallarelServer").Add(new XElement("deployedServer", new XAttribute("name", Environment.MachineName)));
            web.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config"));
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            CFEModel.Models.ConfigurationReleaseModel release, previous;
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                WorkingConfigurationTests.Publish(repo, "pushed release");
                release = repo.CurrentConfigurationRelease;
                previous = repo.ConfigurationReleases.Where(r => r.ReleaseTimestamp < release.ReleaseTimestamp).OrderByDescending(r => r.ReleaseTimestamp).FirstOrDefault();
            }
            var files = new CallarelFileRepository(new AppSettingsRepository());
            string push;
            using (var zip = new ZipFsdbPush(files))
                push = zip.CreateFsdbPushArchive(release, previous);
            using (var context = new callarelEntities())
            {
                context.configuration_xml_release.Remove(context.configuration_xml_release.Find(release.XmlReleaseID));
                context.SaveChanges();
            }

            HttpContext.Current = new HttpContext(new HttpRequest("", "http://shore.callarel.test/svc/ImportFsdbPush", ""), new HttpResponse(TextWriter.Null));

            var server = new FsdbSyncServer.FsdbSyncServer(null, files);
            Assert.True(server.ImportFsdbPush(push, out var result));
            using (var context = new callarelEntities())
                Assert.Equal("pushed release", context.configuration_xml_release.Find(release.XmlReleaseID).release_description);
        }

        [Fact]
        public void PublishedReleaseComparesEqualToItsArchive()
        {
            Guid id;
            using (var repo = WorkingConfigurationTests.NewRepository())
            {
                WorkingConfigurationTests.BuildConfiguration(repo, out _);
                WorkingConfigurationTests.Publish(repo, "synced release");
                id = repo.CurrentConfigurationRelease.XmlReleaseID;
            }
            // The stored release as the ship's sync state lists it, against the one its push archive
            // carries (which the shore stores): unequal, the release is pushed and pulled on every run.
            ReleaseStub stored;
            using (var context = new callarelEntities())
                stored = new ReleaseStub { XmlReleaseID = id, ReleaseTimestamp = DateTime.SpecifyKind(context.configuration_xml_release.Find(id).release_timestamp, DateTimeKind.Utc) };
            var files = new CallarelFileRepository(new AppSettingsRepository());
            using (var repo = WorkingConfigurationTests.NewRepository())
            using (var push = new ZipFsdbPush(files))
            using (var received = new ZipFsdbPush(files))
            {
                received.LoadZip(push.CreateFsdbPushArchive(repo.GetConfigurationRelease(id), null));
                Assert.Equal(stored, received.SyncRelease);
            }
        }
    }
}
