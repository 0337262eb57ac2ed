/*
 * Stores and reads cruise activity rows, each optionally linked to a geographic point, and each
 * call opens and disposes its own entity context. AddCruiseActivity creates a point entity only
 * when the point ID, latitude and longitude are all present, then inserts it together with the
 * activity in one SaveChanges. GetLastCruiseActivity returns a ship's newest activity by timestamp
 * and flattens the linked point's coordinates back into the DTO.
 */
using NLog;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Parsing.Observations;
using CALLAREL.ResilientServiceClient;
using CALLAREL.TriggerActionModel;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace CALLAREL.TriggerActionRepositories
{
    public class CruiseActivityRepository
    {
        public void AddCruiseActivity(CruiseActivityInfo cruiseActivityInfo)
        {
            using (callarelEntities context = new callarelEntities())
            {
                user_geographic_point newEntity = null;
                // If any of the three values is missing, no point is built and the activity is
                // saved with a null point; for example, an ID with no latitude gives no point row.
                if (cruiseActivityInfo.GeographicPointID.HasValue && cruiseActivityInfo.Latitude.HasValue && cruiseActivityInfo.Longitude.HasValue)
                {
                    newEntity = new user_geographic_point()
                    {
                        user_geographic_point_id = cruiseActivityInfo.GeographicPointID.Value,
                        latitude = cruiseActivityInfo.Latitude.Value,
                        longitude = cruiseActivityInfo.Longitude.Value
                    };
                }
                cruise_activity caEntity = new cruise_activity()
                {
                    cruise_activity_id = cruiseActivityInfo.CruiseActivityID,
                    ship_id = cruiseActivityInfo.ShipID,
                    cruise_activity_type_id = cruiseActivityInfo.CruiseActivityTypeID,
                    timestamp = cruiseActivityInfo.Timestamp,
                    user_geographic_point = newEntity,
                    port_id = cruiseActivityInfo.PortID
                };
                // The point is added to its set explicitly, so the single SaveChanges at the end
                // inserts both rows together.
                if (caEntity.user_geographic_point != null)
                {
                    context.Set<user_geographic_point>().Add(caEntity.user_geographic_point);
                }
                context.Set<cruise_activity>().Add(caEntity);
                context.SaveChanges();
            }
        }

        public CruiseActivityInfo GetLastCruiseActivity(int shipID)
        {
            using (callarelEntities context = new callarelEntities())
            {
                // Include loads the point in the same query so its coordinates can be read below;
                // if two rows share the newest timestamp, FirstOrDefault takes whichever the
                // database returns first.
                var entity = context
                    .cruise_activity
                    .Include("user_geographic_point")
                    .Where(ca => ca.ship_id == shipID)
                    .OrderByDescending(ca => ca.timestamp)
                    .FirstOrDefault();
                // A ship with no activity gives null rather than an empty DTO.
                if (entity == null) return null;
                CruiseActivityInfo ret = new CruiseActivityInfo()
                {
                    CruiseActivityID = entity.cruise_activity_id,
                    CruiseActivityTypeID = entity.cruise_activity_type_id,
                    GeographicPointID = entity.user_geographic_point_id,
                    Latitude = entity.user_geographic_point?.latitude,
                    Longitude = entity.user_geographic_point?.longitude,
                    PortID = entity.port_id,
                    ShipID = entity.ship_id,
                    Timestamp = entity.timestamp
                };
                return ret;
            }
        }
    }
}
