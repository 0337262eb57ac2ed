using System;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// Contains information about the cruise activity.
    /// </summary>
    public class CruiseActivityInfo
    {
        /// <summary>
        /// Gets or sets the cruise activity identifier.
        /// </summary>
        public Guid CruiseActivityID { get; set; }
        /// <summary>
        /// Gets or sets the ship identifier.
        /// </summary>
        public int ShipID { get; set; }
        /// <summary>
        /// Gets or sets the cruise activity type identifier.
        /// Must match a value in the predefined table
        /// in the templatemanager database.
        /// </summary>
        public int CruiseActivityTypeID { get; set; }
        /// <summary>
        /// Gets or sets the timestamp when activity starts or ends.
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Gets or sets the port identifier.
        /// </summary>
        public int PortID { get; set; }
        /// <summary>
        /// Gets or sets the geographic point identifier.
        /// May not be supplied for leg 
        /// starts and stops.
        /// </summary>
        public Guid? GeographicPointID { get; set; }
        /// <summary>
        /// Gets or sets the latitude.
        /// </summary>
        public double? Latitude { get; set; }
        /// <summary>
        /// Gets or sets the longitude.
        /// </summary>
        public double? Longitude { get; set; }
    }
}
