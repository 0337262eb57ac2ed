using System;
using System.Threading;

namespace CALLAREL.DataDisseminator.NCEI
{
    /// <summary>
    /// Interface for all functions that can perform generation of a NCEI package or data generation.
    /// </summary>
    public interface INceiPackager
    {
        /// <summary>
        /// Runs the entire NCEI package generation process, calls one day of data to be generated.
        /// </summary>
        /// <param name="dayToPackage">DateTime day to process into a NCEI Package</param>
        /// <param name="token">Cancellation Token if process needs ability to stop when running</param>
        /// <param name="percentPackaged">Update percent completed function to report percent complete</param>
        /// <param name="deleteTempFiles">Whether or not to delete the temp working files after the package is built</param>
        /// <param name="jobID">Job ID for the instance of packaging to reference on package status updates</param>
        /// <returns>archive name of created NCEI package</returns>
        string BuildPackage(DateTime dayToPackage, int jobID, Action<DateTime, int> percentPackaged, CancellationToken token, bool deleteTempFiles = true);
    }
}
