using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;

namespace CALLAREL.NetCdf
{
    /// <summary>
    /// Contains methods whose common logic are shared throughout the NetCdf Service system.
    /// </summary>
    public interface ICommonServices
    {
        /// <summary>
        /// Creates and populates the <see cref="ConfigModel"/> to determine where the 
        /// export information should be storred.
        /// </summary>
        /// <param name="submissionQueue">The <see cref="netcdf_export_queue"/> record that determines 
        /// the device/config name and the date range to create the <see cref="ConfigModel"/> for.</param>
        /// <returns>Returns a <see cref="ConfigModel"/> for the target directory.</returns>
        ConfigModel GetConfigModel(netcdf_export_queue submissionQueue);
    }
}
