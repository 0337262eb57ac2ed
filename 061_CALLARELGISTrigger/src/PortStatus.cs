namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// this represents the position of a vessel in respect to a reference port or AtoN
    /// </summary>
    public enum PortStatus
    {
        /// <summary>
        /// this represents any state that could not relate to an arrival or departure
        /// calculation. this is the default status for all positions
        /// </summary>
        None,

        /// <summary>
        /// this value represents that the vessel has arrived at the port
        /// </summary>
        Arrived,

        /// <summary>
        /// this value represents that the vessel has departed the port
        /// </summary>
        Departed
    }
}
