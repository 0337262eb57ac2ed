/*
 * Possible outcomes of a transmission: finished, stopped by cancellation, or failed.
 */
namespace CALLAREL.DataDisseminator.NCEI.Transmitter
{
    public enum NceiTransmissionResult
    {
        Complete,
        Cancelled,
        Error
    }
}
