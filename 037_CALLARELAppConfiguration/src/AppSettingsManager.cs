using System;
using System.Configuration;
using NLog;

namespace CALLAREL.AppConfiguration
{
    public static class AppSettingsManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public static bool TryReadSetting(System.Configuration.Configuration config, string key, out string value)
        {
            // An empty value counts as missing, so callers get the fallback for "key=''" as well
            // as for an absent key.
            var settings = config.AppSettings.Settings;
            var setting = settings[key];
            if(setting != null)
            {
                if(!string.IsNullOrEmpty(setting.Value))
                {
                    value = setting.Value;
                    return true;
                }
            }

            // This overload reports a miss as an empty string, while the logging overload below
            // gives null after an exception.
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Opening the exe config can throw; the exception is logged and reported as false with
        /// value null.
        /// </summary>
        public static bool TryReadSetting(string key, out string value)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return TryReadSetting(config, key, out value);

            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error trying to read config setting " + key);
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the file config for setting of name 'key'.
        /// If no such setting exists, will return the defaultValue
        /// </summary>
        /// <param name="key">The name of the setting</param>
        /// <param name="defaultValue">The value to use if the setting 'key' is not found</param>
        /// <returns>The setting 'key', or, if 'key' doesn't exist, defaultValue</returns>
        public static string ReadSetting(string key, string defaultValue)
        {
            // Not wrapped like the Try overload, so a failure opening the config file throws to
            // the caller.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (!TryReadSetting(config, key, out string value))
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Tries to convert the the setting with named 'key' to the Type T
        /// Will return true if the setting was found and was convertable, false if either one of those cases resulted in a fail.
        /// If true, result holds the setting converted to type T, otherwise the default for type T
        /// </summary>
        /// <typeparam name="T">The type to try and convert to. Note: must be a struct, may not be string</typeparam>
        /// <param name="key">The name of the setting to read from the config.</param>
        /// <param name="result">the value of the setting if not return default value.</param>
        /// <returns>boolean flag. True if we found the key and it was convertable, otherwise false.</returns>
        public static bool TryGetSetting<T>(System.Configuration.Configuration config, string key, out T result) where T : struct
        {

            // Convert.ChangeType uses the current culture, so "1.5" may fail for double where the
            // decimal separator is a comma.
            if (TryReadSetting(config, key, out string value))
            {
                try
                {
                    // Conversion failures are swallowed and not logged; false plus default(T) is
                    // the only signal.
                    result = (T)Convert.ChangeType(value, typeof(T));
                    return true;
                }
                catch (Exception)
                {
                    //just return false.
                }
            }

            
            result = default(T);
            return false;
        }


        public static bool TryGetSetting<T>(string key, out T result) where T : struct
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return TryGetSetting(config, key, out result);

            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"Error trying to get config setting {key} of type {typeof(T)}");
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Returns the value of the setting with name 'key' as type T where T is a struct type.
        /// If some error occurs during attempting to convert the found setting to type T,
        /// then the defaultValue is returned.
        /// </summary>
        /// <typeparam name="T">The result type. </typeparam>
        /// <param name="key">The name of the setting</param>
        /// <param name="defaultValue">the value to return in case of fail.</param>
        /// <returns></returns>
        public static T GetSetting<T>(string key, T defaultValue) where T : struct
        {
            // As in ReadSetting, errors opening the config propagate, while conversion failures
            // fall back to defaultValue.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (!TryGetSetting(config, key, out T value))
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Adds or updates the config file setting of name 'key' to value 'value'
        /// </summary>
        /// <param name="key">The name of the setting to update</param>
        /// <param name="value">The value to update the setting to</param>
        public static void AddUpdateAppSetting(System.Configuration.Configuration config, string key, string value)
        {
            var settings = config.AppSettings.Settings;
            // The indexer returns null for an absent key, so Add runs only for new keys and
            // duplicates are never added.
            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }
            // Save writes to disk, then RefreshSection drops the cached section so later
            // ConfigurationManager.AppSettings reads see the new value.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);

        }

        public static void AddUpdateAppSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AddUpdateAppSetting(config, key, value);
        }

        /// <summary>
        /// value.ToString() uses the current culture, so e.g. 1.5 may be saved as "1,5" and only
        /// read back under the same culture.
        /// </summary>
        public static void AddUpdateAppSetting<T>(string key, T value) where T : struct => AddUpdateAppSetting(key, value.ToString());

        public static bool TryAddUpdateAppSetting(System.Configuration.Configuration config, string key, string value)
        {
            try
            {
                AddUpdateAppSetting(config, key, value);
                return true;
            }
            catch(Exception exc)
            {
                _logger.Error(exc, $"Error trying to add or update config setting {key} with value {value}");
                return false;
            }
        }

        /// <summary>
        /// Catches failures opening the config; failures while saving are caught in the inner
        /// overload.
        /// </summary>
        public static bool TryAddUpdateAppSetting(string key, string value)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return TryAddUpdateAppSetting(config, key, value);
            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"Error trying to add or update config setting {key} with value {value}");
                return false;
            }
        }

        public static bool TryAddUpdateAppSetting<T>(string key, T value) where T : struct => TryAddUpdateAppSetting(key, value.ToString());
    }


}
