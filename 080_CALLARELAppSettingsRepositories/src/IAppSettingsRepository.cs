using System;
using System.Collections.Generic;

namespace CALLAREL.AppSettingsRepositories
{
    /// <summary>
    /// The application settings kept in the database (table app_settings), shared by every
    /// program of one installation. Settings of a single program stay in its .config file
    /// (CALLAREL.AppConfiguration).
    /// </summary>
    public interface IAppSettingsRepository
    {
        /// <summary>
        /// The ship this installation runs for: setting CurrentShipID, unless the environment
        /// variable DevCurrentShipID holds another.
        /// </summary>
        int GetCurrentShipID();

        /// <summary>
        /// True when DevCurrentShipID overrides the stored ship.
        /// </summary>
        bool ShipIsOverridden { get; }

        /// <summary>
        /// The stored value, or null when the key is missing.
        /// </summary>
        string GetApplicationSetting(string key);

        /// <summary>
        /// Stores the value, adding the key when it is missing.
        /// </summary>
        void SetApplicationSetting(string key, string value);

        IEnumerable<KeyValuePair<string, string>> GetApplicationSettings();

        /// <summary>
        /// The name of an output file for the named configuration that starts at start (UTC), in
        /// the form chosen by setting OutputFileNameFormat (the forms that 064's RawFileParser_0..3
        /// read back), ending in ".kind.ext" (".ext" when kind is empty).
        /// </summary>
        string GetOutputFilename(string name, DateTime start, string kind, string ext);
    }
}
