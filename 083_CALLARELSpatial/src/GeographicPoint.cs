using System;

namespace CALLAREL.Spatial
{
    /// <summary>
    /// A position in decimal degrees (north and east positive), with an optional altitude Z and
    /// measure M. Two points are equal when all four values are.
    /// </summary>
    public class GeographicPoint : IEquatable<GeographicPoint>
    {
        /// <summary>
        /// Mean radius of the Earth (6371 km) in nautical miles.
        /// </summary>
        public const double EarthRadiusNauticalMiles = 6371.0 / 1.852;

        public GeographicPoint(double latitude, double longitude, double? z = null, double? m = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Z = z;
            M = m;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Z { get; }
        public double? M { get; }

        /// <summary>
        /// Great-circle distance to the other point in nautical miles (haversine formula).
        /// </summary>
        public double Distance(GeographicPoint other)
        {
            double lat1 = ToRadians(Latitude), lat2 = ToRadians(other.Latitude);
            double dLat = lat2 - lat1, dLon = ToRadians(other.Longitude - Longitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadiusNauticalMiles * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        internal static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public bool Equals(GeographicPoint other)
        {
            return !(other is null) && Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude) && Z.Equals(other.Z) && M.Equals(other.M);
        }

        public override bool Equals(object obj) => Equals(obj as GeographicPoint);

        public override int GetHashCode() => Latitude.GetHashCode() ^ (Longitude.GetHashCode() * 397) ^ Z.GetHashCode() ^ M.GetHashCode();

        public static bool operator ==(GeographicPoint left, GeographicPoint right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(GeographicPoint left, GeographicPoint right) => !(left == right);

        public override string ToString() => $"{Latitude}, {Longitude}";
    }
}
