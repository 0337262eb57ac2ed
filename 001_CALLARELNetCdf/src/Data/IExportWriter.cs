using CALLAREL.LORRAZO.DAL;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CALLAREL.NetCdf.Data
{
    /// <summary>
    /// Interface for writing timed message data to a file.
    /// </summary>
    public interface IExportWriter : IDisposable
    {
        /// <summary>
        /// Opens the <see cref="IExportWriter"/> to receive 
        /// messages and writes headers and necessary preamble.
        /// </summary>
        /// <param name="token">The cancellation token to use for 
        /// exiting the process early, if necessary.</param>
        void Open(CancellationToken token = default);

        /// <summary>
        /// Closes the <see cref="IExportWriter"/>, flushing all 
        /// pending data before terminating.
        /// </summary>
        void Close();

        /// <summary>
        /// Writes the device configuration data to the target file along with any other author data.
        /// </summary>
        /// <param name="xmlReleaseId">The XML Release ID for the device configuration recorded.</param>
        /// <param name="releaseDate">The Release Date for that device configuration recorded.</param>
        bool WriteDeviceConfigurationData(Guid xmlReleaseId, DateTime releaseDate);

        /// <summary>
        /// Writes the export data to the "History.Exports" NetCdf global attribute.
        /// </summary>
        /// <param name="export">The <see cref="netcdf_export_queue"/> for the currently running export.</param>
        /// <returns>Returns true if successfully written; false if not.</returns>
        bool WriteExportData(netcdf_export_queue export);

        /// <summary>
        /// Appends a single <paramref name="message"/> to the target file.
        /// </summary>
        /// <param name="message">The message whose <see cref="message.message_value"/> is to be appended.</param>
        void WriteMessageData(message message);

        /// <summary>
        /// Appends multiple <paramref name="messages"/> to the target file.
        /// </summary>
        /// <param name="messages">The messages whose <see cref="message.message_value"/> are to be appended.</param>
        void WriteMessageData(IEnumerable<message> messages);

        /// <summary>
        /// Gets the name of the target file.
        /// </summary>
        string FileName { get; }

    }
}
