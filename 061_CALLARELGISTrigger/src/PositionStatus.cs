using CALLAREL.Parsing.Observations;

namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// this class represents a single position and it associated position in context
    /// of a boundary and construction anchorage or port
    /// </summary>
    public class PositionStatus
    {
        /// <summary>
        /// this is the position being evaluated
        /// </summary>
        public GeographicPointObservation Position { get; set; }

        /// <summary>
        /// this is the range to a reference port or AtoN
        /// </summary>
        public double MilesFromRefPoint { get; set; }

        /// <summary>
        /// this is the range to a specific boundary
        /// </summary>
        public double MilesFromBoundary { get; set; }

        /// <summary>
        /// this is the location status of the position in reference to a specific boundary
        /// </summary>
        public BoundaryStatus LocationStatus { get; set; }
    }
}
