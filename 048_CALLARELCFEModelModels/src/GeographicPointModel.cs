/*
 * Pairs a GUID with a latitude and longitude point. It can be built empty or from a
 * user_geographic_point record, and it uses value equality over all three values.
 */
using CALLAREL.LORRAZO.DAL;
using System;
using CALLAREL.Spatial;

namespace CALLAREL.CFEModel.Models
{
    public class GeographicPointModel
    {
        public GeographicPointModel()
        {

        }

        public GeographicPointModel(user_geographic_point point)
        {
            this.ID = point.user_geographic_point_id;
            this.Point = new GeographicPoint(point.latitude, point.longitude);
        }

        public Guid ID { get; set; }
        public GeographicPoint Point { get; set; }

        /// <summary>
        /// Two instances are equal when ID, latitude and longitude all match, with exact double
        /// comparison. Any argument that is not a GeographicPointModel, including null, gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is GeographicPointModel))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if ((this == null) || (obj == null))
                return false;

            return this.ID == (obj as GeographicPointModel).ID &&
                   this.Point.Latitude == (obj as GeographicPointModel).Point.Latitude &&
                   this.Point.Longitude == (obj as GeographicPointModel).Point.Longitude;
        }

        public override int GetHashCode()
        {
            if (this == null)
                return 0;

            var GeographicPointIDHash = this.ID.GetHashCode();
            var latitudeHash = this.Point.Latitude.GetHashCode();
            var longitudeHash = this.Point.Longitude.GetHashCode();

            // XOR of the three field hashes, so instances that are equal under Equals also hash
            // the same.
            return GeographicPointIDHash ^
                    latitudeHash ^
                    longitudeHash;
        }
    }
}
