namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// this enumerator represents if position state of being in or out of a fence
    /// </summary>
    public enum BoundaryStatus
    {
        /// <summary>
        /// this value represents being inside the fence
        /// </summary>
        Inside,

        /// <summary>
        /// this value represents being outside of the fence
        /// </summary>
        Outside
    }
}
