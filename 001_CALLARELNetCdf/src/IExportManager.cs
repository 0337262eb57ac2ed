using System;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.NetCdf
{
    /// <summary>
    /// Controls the lifetime of the export processes; disposing goes with closing the manager and
    /// its pending exports.
    /// </summary>
    public interface IExportManager: IDisposable
    {
        /// <summary>
        /// Opens the manager, starting up the export processes.
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the manager, flushing all active and pending exports.
        /// </summary>
        void Close();

        /// <summary>
        /// Provokes an export creation.
        /// </summary>
        /// <param name="export">The <see cref="netcdf_export_queue"/> record for the export to be
        /// handled.</param>
        /// <returns>Returns true if the export is successfully handled; false if not.</returns>
        bool Export(netcdf_export_queue export);

        /// <summary>
        /// Cancels an create export process.
        /// </summary>
        /// <param name="id">The ID of the export to cancel.</param>
        /// <returns>Returns true if successful; false if not.</returns>
        bool CancelExport(int id);
    }
}
