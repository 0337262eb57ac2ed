using System.Collections.Generic;
using CALLAREL.CFEModel.Models;
using System.Web.Mvc;
using CALLAREL.Extensions;

namespace CALLAREL.CFEModel.Interfaces
{
    public interface IInstallableConfigModel
    {
        /// <summary>
        /// Gets/sets history information.  If this is null, it is assumed that history data has not been loaded.
        /// </summary>
        IEnumerable<DeviceInstallationModel> InstallationHistory { get; set; }

        /// <summary>
        /// Returns the physical device model object that this derived interface is currently installed to.
        /// </summary>        
        IInstallableConfigModel CurrentlyInstalledModel { get; }

        /// <summary>
        /// Gets a boolean value indicating whether this instance is currently installed to a <see cref="PhysicalDeviceRootModel"/>
        /// </summary>
        bool IsInstalled { get; }
    }

}
