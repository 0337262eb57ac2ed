using CALLAREL.CFEModel.Models;

namespace CALLAREL.ElroDor.Interfaces
{
    /// <summary>
    /// Interface for the configuration state manager.
    /// </summary>
    public interface IConfigurationStateManager
    {
        /// <summary>
        /// Directory where state is stored.
        /// </summary>
        string StateFolder { get; }

        /// <summary>
        /// Serialize the entire configuration state to disk.
        /// </summary>
        /// <param name="configuration">configuration to serialize</param>
        void SerializeState(IWorkingConfigurationRepository configuration);

        /// <summary>
        /// Restore the state of the configuration from disk.  This also causes the NMEA and 
        /// samos dll's to be written to the app base directory.
        /// </summary>
        /// <param name="configuration">configuration to restore</param>
        void RestoreState(IWorkingConfigurationRepository configuration);

        /// <summary>
        /// Delete any saved state, including outdated file state and every other file previously created when
        /// storing previous state.
        /// </summary>
        void DeleteSavedState();

        /// <summary>
        /// See if we have saved a config state to disk already.
        /// </summary>
        /// <returns>if previously saved state exists from an activated user configuration</returns>
        bool SavedStateExists();

        /// <summary>
        /// Save the given file to the config state folder.
        /// </summary>
        /// <param name="fileToSave">existing file to save to the app server's config\__STATE folder.</param>
        void SaveFileToState(CallarelFileModel fileToSave);
    }
}
