/*
 * Serialises the vessel profile to XML and posts it to the shore service's import endpoint for the
 * current ship. SendVesselProfileToShoreAsync sets a fixed retry policy on the injected client and
 * builds the address from the ShoreWebBaseUrl setting. It reports the outcome as a bool instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ResilientServiceClient;
using CALLAREL.VesselProfileModel;
using CALLAREL.VesselProfileRepositories;

namespace CALLAREL.DataDisseminator.NCEI
{
    public class VesselProfileSyncer : IVesselProfileSyncer
    {
        
        private readonly IAppSettingsRepository _appSettingsRepo;
        private readonly IVesselProfileRepository _vesselRepo;
        private readonly IServiceNoAuth _serviceNoAuth;
        private readonly Guid _shoreServiceVesselProfileUpdateKey = Guid.Parse("00000000-0000-0000-0000-000000000000");
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        public VesselProfileSyncer(IAppSettingsRepository appSettingsRepo, IVesselProfileRepository vesselRepo, IServiceNoAuth serviceNoAuth)
        {
            _appSettingsRepo = appSettingsRepo;
            _vesselRepo = vesselRepo;
            _serviceNoAuth = serviceNoAuth;
        }

        public async Task<bool> SendVesselProfileToShoreAsync(CancellationToken cancellationToken)
        {
            bool success = false;
            try
            {
                _logger.Info("Sending vessel profile update to shore service.");

                // The retry policy is five retries with a constant pause of 180 in the client's
                // units, and it is set on the injected client before every call.
                _serviceNoAuth.ImplementRetries = true;
                _serviceNoAuth.Retries = 5;
                _serviceNoAuth.RetryPause = 180;
                _serviceNoAuth.IncreaseRetryPause = false;

                string data = getVesselMetadata();
                string relativeUri = $"svc/ImportVesselMetadata/{_appSettingsRepo.GetCurrentShipID()}/{_shoreServiceVesselProfileUpdateKey}";
                // Standard Uri combining applies: unless the base URL ends with a slash, its last
                // path segment is replaced by the relative path.
                Uri uri = new Uri(new Uri(_appSettingsRepo.GetApplicationSetting("ShoreWebBaseUrl")), relativeUri);
                _logger.Trace("Calling  " + uri.ToString());
                ServiceCallResponse returnValue = await _serviceNoAuth.CallPostServiceAsync(uri, data, cancellationToken);
                // Success needs a non-null response with IsSuccess. A body starting with "ERROR"
                // is logged but does not change the returned value.
                success = returnValue != null && returnValue.IsSuccess;
                if (!success || returnValue?.Content != null && returnValue.Content.StartsWith("ERROR"))
                {
                    _logger.Error($"Error in service call {uri} -- IsSuccess: {returnValue?.IsSuccess}, Details: {returnValue?.Content}");
                }

                _logger.Info($"Vessel profile update sent to shore service IsSuccess:  {returnValue.IsSuccess}.");
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through the token, is logged, and the
                // method returns false.
                _logger.Error(ex, "Error executing service call.");
            }

            return success;
        }

        private string getVesselMetadata()
        {
            _logger.Trace("Generating vessel manifest for NCEI submission");
            VesselModel v = _vesselRepo.GetProfiles();
            // Serialising into a StringWriter makes the XML declaration name utf-16, which is the
            // writer's encoding.
            var ser = new XmlSerializer(typeof(VesselModel));
            using (var stringWriter = new StringWriter())
            {
                ser.Serialize(stringWriter, v);
                return stringWriter.ToString();
            }
        }
    }
}
