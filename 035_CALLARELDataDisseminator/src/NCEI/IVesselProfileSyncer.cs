using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.DataDisseminator.NCEI
{
    /// <summary>
    /// Interface for sending vessel profile messages to shore.
    /// </summary>
    public interface IVesselProfileSyncer
    {
        /// <summary>
        /// Runs the Vessel Profile Syncer process for sending single vessel profile messages to shore when needed
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token for shutting down the application</param>
        /// <returns>Boolean for whether or not the message transmitted successfully</returns>
        Task<bool> SendVesselProfileToShoreAsync(CancellationToken cancellationToken);
    }
}
