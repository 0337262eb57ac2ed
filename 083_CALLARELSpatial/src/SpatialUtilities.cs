using System;

namespace CALLAREL.Spatial
{
    public static class SpatialUtilities
    {
        /// <summary>
        /// Length in nautical miles of the rhumb line (constant course) from start to end, the
        /// shorter way round in longitude; rounded to 5 decimals when round. Null when it cannot
        /// be computed (e.g. a point at a pole or not a number).
        /// </summary>
        public static double? GetRhumblineDistance(GeographicPoint start, GeographicPoint end, bool round = true)
        {
            double lat1 = GeographicPoint.ToRadians(start.Latitude), lat2 = GeographicPoint.ToRadians(end.Latitude);
            double dLat = lat2 - lat1;
            double dLon = GeographicPoint.ToRadians(end.Longitude - start.Longitude);
            if (Math.Abs(dLon) > Math.PI)
                dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);

            // Difference of the Mercator-projected latitudes; on an east-west course it is 0 and the
            // course's cosine is used instead.
            double dPsi = Math.Log(Math.Tan(Math.PI / 4 + lat2 / 2) / Math.Tan(Math.PI / 4 + lat1 / 2));
            double q = Math.Abs(dPsi) > 1e-12 ? dLat / dPsi : Math.Cos(lat1);

            double distance = Math.Sqrt(dLat * dLat + q * q * dLon * dLon) * GeographicPoint.EarthRadiusNauticalMiles;
            if (double.IsNaN(distance) || double.IsInfinity(distance))
                return null;
            return round ? Math.Round(distance, 5) : distance;
        }
    }
}
