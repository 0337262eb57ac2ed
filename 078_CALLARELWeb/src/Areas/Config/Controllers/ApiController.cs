using System;
using System.Web.Mvc;
using System.Xml.Linq;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.Web.Areas.Config.Controllers
{
    /// <summary>
    /// A configuration release as XML, for the programs that ConfigHub tells of a publish
    /// (058 ConfigConsumer GetConfigurationRelease/GetConfigurationDelta): the release named by id,
    /// or the current one.
    /// </summary>
    public class ApiController : Controller
    {
        private readonly IDeviceConfigurationRepository _configRepository;

        public ApiController(IDeviceConfigurationRepository configRepository)
        {
            _configRepository = configRepository;
        }

        public ActionResult ConfigurationXml(Guid? id = null)
        {
            return releaseXml(id, r => r.DeviceConfigurationXml);
        }

        public ActionResult DeltaXml(Guid? id = null)
        {
            return releaseXml(id, r => r.ReleaseDeltaXml);
        }

        private ActionResult releaseXml(Guid? id, Func<ConfigurationReleaseModel, XDocument> part)
        {
            var release = id == null ? _configRepository.CurrentConfigurationRelease : _configRepository.GetConfigurationRelease(id.Value);
            var xml = release == null ? null : part(release);
            if (xml == null)
                return HttpNotFound();
            return Content(xml.ToString(), "text/xml");
        }
    }
}
