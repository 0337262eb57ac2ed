using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.ConfigZip;
using CALLAREL.CustomAttributes;
using CALLAREL.FsdbSyncServer;
using CALLAREL.Web.Models;

namespace CALLAREL.Web.Controllers
{
    /// <summary>
    /// The machine-to-machine calls under /svc: this host's disk usage (the dashboard asks this host
    /// and the database server) and, on a shore server, the FSDB sync that 032's FsdbSyncClient runs
    /// against 028's FsdbSyncServer (svc/{action}/{key}: the default route, the key as its id).
    /// </summary>
    public class SvcController : Controller
    {
        private readonly FsdbSyncServer.FsdbSyncServer _fsdbSyncServer;

        public SvcController(FsdbSyncServer.FsdbSyncServer fsdbSyncServer)
        {
            _fsdbSyncServer = fsdbSyncServer;
        }

        public JsonResult GetCurrentDiskUsage()
        {
            var disks = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new DiskSpaceViewModel { HostName = Environment.MachineName, DriveName = d.Name, TotalSize = d.TotalSize, FreeSpace = d.AvailableFreeSpace });
            return Json(disks.ToList(), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult GetStatus(FsdbSyncState state)
        {
            return Json(_fsdbSyncServer.GetStatus(state));
        }

        /// <summary>The body is the FSDB Push zip.</summary>
        [HttpPost]
        public JsonResult ImportFsdbPush()
        {
            string pushFile = Path.Combine(Path.GetTempPath(), $"FsdbPush-{Guid.NewGuid()}.zip");
            try
            {
                using (var file = System.IO.File.Create(pushFile))
                    Request.InputStream.CopyTo(file);
                _fsdbSyncServer.ImportFsdbPush(pushFile, out FsdbServerCallResult result);
                return Json(result);
            }
            finally
            {
                System.IO.File.Delete(pushFile);
            }
        }

        /// <summary>The FSDB Pull zip of the release (deleted once sent), or the call result when there is none.</summary>
        [DeleteFile]
        public ActionResult GetFsdbPull(int shipID, Guid xmlReleaseID, Guid previousXmlReleaseID)
        {
            string pullFile = _fsdbSyncServer.GetFsdbPull(shipID, xmlReleaseID, previousXmlReleaseID, out FsdbServerCallResult result);
            if (!result.Success || string.IsNullOrEmpty(pullFile))
                return Json(result, JsonRequestBehavior.AllowGet);
            return File(pullFile, "application/zip", Path.GetFileName(pullFile));
        }
    }
}
