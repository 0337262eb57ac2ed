using System.Collections.Generic;
using System.Web.Mvc;
using System.Linq;

namespace CALLAREL.CFEModel.Models
{
    /// <summary>
    /// This a special class used to keep track of all deleted objects during the configuration
    /// </summary>
    public class WorkingConfigurationModel : DeviceConfigurationModel
    {
        /// <summary>
        /// Sets up a default instance
        /// </summary>
        public WorkingConfigurationModel()
        {
            DeletedConfigModels = new Dictionary<System.Guid, ConfigModel>();
            DeletedDeviceInstallationModels = new Dictionary<System.Guid, DeviceInstallationModel>();
        }

        /// <summary>
        /// Sets up an instance of the class based on base class instance passed in
        /// </summary>
        /// <param name="deviceConfiguration"></param>
        public WorkingConfigurationModel(DeviceConfigurationModel deviceConfiguration)
        {
            Ship = deviceConfiguration.Ship;
            // The collections are shared with the source configuration, not copied, so changes
            // here show there too.
            ConfigModels = deviceConfiguration.ConfigModels;
            DeviceInstallationModels = deviceConfiguration.DeviceInstallationModels;
            CallarelFileModels = deviceConfiguration.CallarelFileModels;
            DatabaseVersionNumber = ReferenceModel.Instance.DatabaseVersionNumber; // note could be null - up to the calling code to use an updated number
            // Clears the cached delta so it is rebuilt for the working copy.
            ConfigurationDelta = null; // clear cache
            DeletedConfigModels = new Dictionary<System.Guid, ConfigModel>();
            DeletedDeviceInstallationModels = new Dictionary<System.Guid, DeviceInstallationModel>();

            // change the file store setting on all file models to config - when the config gets published the file management code will move to archive
            foreach (CallarelFileModel fileModel in CallarelFileModels.Values.Where(f => f.FileStore != CallarelFileStore.Configuration))
            {
                fileModel.FileStore = CallarelFileStore.Configuration;
            }
        }

        #region Properties

        /// <summary>
        /// Returns true if a new save is needed compared to the model that was retrieved from the database
        /// </summary>
        public bool HasDataChanges => DeletedConfigModels.Count > 0 ||
                                      DeletedDeviceInstallationModels.Count > 0 ||
                                      ConfigModels.Values.Any(m => m.State == CallarelModelState.Added) ||
                                      ConfigModels.Values.Any(m => m.State == CallarelModelState.Modified) ||
                                      DeviceInstallationModels.Values.Any(m => m.State == CallarelModelState.Added) ||
                                      DeviceInstallationModels.Values.Any(m => m.State == CallarelModelState.Modified);


        /// <summary>
        /// This will house all stuff that has been deleted from the original branch model
        /// A unchanging model will never have this filled in - only a working one
        /// </summary>
        public Dictionary<System.Guid, ConfigModel> DeletedConfigModels { get; set; }
        public Dictionary<System.Guid, DeviceInstallationModel> DeletedDeviceInstallationModels { get; set; }

        #endregion

    }
}
