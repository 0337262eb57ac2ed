/*
 * Read-only repository for cruise-leg marking actions, plus MarkCruiseLeg, which records a leg
 * start or end. MarkCruiseLeg builds a CruiseActivityInfo for the current ship and saves it
 * locally through CruiseActivityRepository. It then posts the same DTO as JSON to the shore
 * NotifyPortMovement endpoint. The local insert runs before and outside the try, so a database
 * failure propagates to the caller, whereas any failure in the shore call is logged and returned
 * as false. Reads follow the same ship-filtered pattern as the other action repositories.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CFE = CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing.Observations;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TriggerActionModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALLAREL.Spatial;

namespace CALLAREL.TriggerActionRepositories
{
    public class MarkCruiseLegActionRepository : TriggerActionRepository<MarkCruiseLegAction, CFE.callarelEntities>
    {
        /// <summary>
        /// This key is placed in the shore request path right after the ship ID.
        /// </summary>
        private readonly Guid _shoreServiceKey = Guid.Parse("00000000-0000-0000-0000-000000000000");

        public MarkCruiseLegActionRepository(IAppSettingsRepository appSettingsRepository) : base(appSettingsRepository)
        {
        }

        /// <summary>
        /// Every write overload, including those that take a context, throws.
        /// </summary>
        public override void Add(MarkCruiseLegAction item)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override void Add(MarkCruiseLegAction item, CFE.callarelEntities context)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override void Delete(MarkCruiseLegAction item)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override void Delete(MarkCruiseLegAction item, CFE.callarelEntities context)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override void Edit(MarkCruiseLegAction item)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override void Edit(MarkCruiseLegAction item, CFE.callarelEntities context)
        {
            throw new NotSupportedException("Mark Cruise Leg Actions are considered reference data!");
        }

        public override IEnumerable<MarkCruiseLegAction> SelectAll()
        {
            using (CFE.callarelEntities context = new CFE.callarelEntities())
            {
                // Only actions whose trigger_action belongs to the current ship are returned.
                int shipID = this._appSettings.GetCurrentShipID();
                var entities = context
                    .mark_cruise_leg_action
                    .Include(e => e.trigger_action)
                    .Where(e => e.trigger_action.ship_id == shipID)
                    .ToList();
                List<MarkCruiseLegAction> models = new List<MarkCruiseLegAction>();
                for (int i = 0; i < entities.Count(); i++)
                {
                    models.Add(GetModelFromEntities(entities[i]));
                }
                return models;
            }
        }

        /// <summary>
        /// The id must be a boxed Guid; an unknown key gives null, and no ship filter is applied.
        /// </summary>
        public override MarkCruiseLegAction SelectById(object id)
        {
            using (CFE.callarelEntities context = new CFE.callarelEntities())
            {
                var entity = context.mark_cruise_leg_action.Find((Guid)id);
                if (entity == null) return null;
                return GetModelFromEntities(entity);
            }
        }

        /// <summary>
        /// Returns true only when the service reply is non-null and IsSuccess. A reply whose
        /// Content starts with "ERROR" is logged as an error but still counts as success if
        /// IsSuccess is set.
        /// </summary>
        public async Task<bool> MarkCruiseLeg(MarkCruiseLegAction model, GeographicPointObservation geographicPoint,
            int portID, Guid cruiseActivityID, IServiceNoAuth serviceNoAuth, CancellationToken cancellationToken)
        {
            int shipID = this._appSettings.GetCurrentShipID();
            // A start maps to the text "start" and activity type 1, and an end maps to "end" and
            // type 2.
            string activityTypeText = model.IsCruiseLegStart ? "start" : "end";
            int activityTypeID = model.IsCruiseLegStart ? 1 : 2;
            Guid? geoPointID = null;
            // A point ID is generated only if latitude is in -90..90 inclusive and longitude is
            // above -180 and up to 180. A null Value makes every comparison false. For example,
            // latitude 91 or longitude -180 gives no point.
            if (geographicPoint.Value?.Latitude >= -90 && geographicPoint.Value?.Latitude <= 90
                && geographicPoint.Value?.Longitude > -180 && geographicPoint.Value?.Longitude <= 180)
                geoPointID = Guid.NewGuid();
            CruiseActivityInfo caDTO = new CruiseActivityInfo()
            {
                CruiseActivityID = cruiseActivityID,
                ShipID = shipID,
                CruiseActivityTypeID = activityTypeID,
                Timestamp = geographicPoint.Timestamp,
                PortID = portID,
                GeographicPointID = geoPointID,
                Latitude = geoPointID.HasValue ? geographicPoint.Value?.Latitude : null,
                Longitude = geoPointID.HasValue ? geographicPoint.Value?.Longitude : null
            };

            _logger.Info($"Marking cruise leg {activityTypeText} in cruise_activity table ID {cruiseActivityID}.");
            CruiseActivityRepository caRepo = new CruiseActivityRepository();
            // The local row is written synchronously before any network call and is kept even if
            // the shore call later fails.
            caRepo.AddCruiseActivity(caDTO);

            bool success = false;
            try
            {
                _logger.Info($"Sending cruise leg {activityTypeText} to shore service -- ID {cruiseActivityID}.");
                // These settings change the serviceNoAuth instance passed in, so they stay in
                // effect for later users of the same instance: up to 240 retries with a fixed
                // pause of 180 that never grows.
                serviceNoAuth.ImplementRetries = true;
                serviceNoAuth.Retries = 240;
                serviceNoAuth.RetryPause = 180;
                serviceNoAuth.IncreaseRetryPause = false;

                string relativeUri = $"svc/NotifyPortMovement/{shipID}/{_shoreServiceKey}";
                var baseUri = new Uri(_appSettings.GetApplicationSetting("ShoreWebBaseUrl"));
                Uri uri = new Uri(baseUri, relativeUri);
                _logger.Trace("Calling  " + uri.ToString());

                // The shore receives the same DTO that was stored locally, so the ID, timestamp
                // and coordinates match the local row.
                string data = Newtonsoft.Json.JsonConvert.SerializeObject(caDTO);
                var returnValue = await serviceNoAuth.CallPostServiceAsync(uri, data, cancellationToken);
                success = returnValue != null && returnValue.IsSuccess;
                if (!success || (returnValue?.Content != null && returnValue.Content.StartsWith("ERROR")))
                {
                    _logger.Error($"Error in service call {uri} -- IsSuccess: {returnValue?.IsSuccess}, Details: {returnValue?.Content}");
                }
                _logger.Info($"Cruise leg {activityTypeText} ID {cruiseActivityID} sent to shore service IsSuccess:  {returnValue.IsSuccess}.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error executing service call.");
            }
            return success;

        }

        private MarkCruiseLegAction GetModelFromEntities(CFE.mark_cruise_leg_action entity)
        {
            MarkCruiseLegAction clegAction = new MarkCruiseLegAction();
            // The base trigger-action fields are copied first, then the cruise-leg start flag.
            populateBaseModelProperties(clegAction, entity.trigger_action);
            clegAction.IsCruiseLegStart = entity.is_cruise_leg_start;
            return clegAction;

        }
    }
}
