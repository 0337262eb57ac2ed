/*
 * Builds read-only views of the running system: a flat list of settings taken from the
 * app-settings repository, the config file and the entity connection string, plus listings of
 * category reference sources and config-model names read from injected repositories. Settings are
 * built once on first read and then cached, while the two listings are rebuilt from the
 * repositories' current state on every read. UpdateReferenceSources only forwards to the
 * data-source object, so listings read after it reflect whatever that call changed.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.DataManagerModel;
using CALLAREL.Extensions;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System;
using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.SystemConfigModel
{
    public class SettingsManager : ISettingsManager
    {
        readonly IReferenceRepository _reference;
        readonly IAppSettingsRepository _appSettings;
        readonly IReferenceDataSources _dataSources;
        readonly IDeviceConfigurationRepository _configRepo;

        /// <summary>
        /// Stays null until Settings is first read; after that the same list is returned for the
        /// lifetime of this instance, so later changes to app settings or the config file are not
        /// picked up.
        /// </summary>
        List<Setting> _settings;
        public IEnumerable<Setting> Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = GetAllSettings();
                }
                return _settings;
            }
        }

        public void UpdateReferenceSources()
        {
            _dataSources.UpdateFaulted();
        }

        public IEnumerable<CategoryInfo> CategoryReferences
        {
            get
            {
                // Only categories with a DataHubSourceID are listed. For both reference names, key
                // 33 gets a fixed pointer text, a key missing from CategoryReferenceDataField
                // gives "None", and a key mapped to null gives "Not Available". A null Description
                // becomes an empty string.
                return _reference.Reference.DataFieldCategories
                    .Where(dfc => dfc.Value.DataHubSourceID.HasValue)
                    .Select(dfc => new CategoryInfo
                    {
                        CategoryID = dfc.Value.ID,
                        CategoryName = dfc.Value.Name,
                        RefDataSourceDisplayName = dfc.Key == 33 ? "See Latitude/Longitude" : (_dataSources.CategoryReferenceDataField.ContainsKey(dfc.Key) ? (_dataSources.CategoryReferenceDataField[dfc.Key] != null ? _dataSources.CategoryReferenceDataField[dfc.Key].DisplayName : "Not Available") : "None") ,
                        RefDataSourceSystemName = dfc.Key == 33 ? "See Latitude/Longitude" : (_dataSources.CategoryReferenceDataField.ContainsKey(dfc.Key)? (_dataSources.CategoryReferenceDataField[dfc.Key] != null ? _dataSources.CategoryReferenceDataField[dfc.Key].Name : "Not Available") : "None"),
                        Description = dfc.Value.Description == null? "" : dfc.Value.Description.Replace("┬░", " deg") // for some reason ° to ° deg does not work when defined in the UOM table.
                    })
                    .OrderBy(s => s.CategoryName)
                    .ToList();
            }
        }

        public IEnumerable<ConfigModelInfo> ConfigModelNameMappings
        {
            get
            {
                // With no current device configuration an empty list is returned rather than null.
                if (_configRepo.CurrentDeviceConfiguration == null)
                    return new List<ConfigModelInfo>();

                return _configRepo.CurrentDeviceConfiguration.ConfigModels.Values
                    .Select(cm =>
                    {
                        var info = new ConfigModelInfo();
                        info.Type = getTypeFriendlyName(cm.ConfigModelType);
                        // DisplayName stays null for models that do not implement
                        // IDisplayNameObject.
                        info.DisplayName = ((cm as IDisplayNameObject)?.DisplayName);
                        info.SystemName = cm.Name;
                        return info;
                    })
                    .ToList();
            }
        }

        #region Constructors

        public SettingsManager(
            IReferenceRepository reference,
            IAppSettingsRepository appSettings,
            IReferenceDataSources dataSources,
            IDeviceConfigurationRepository configRepo
            )
        {
            _reference = reference;
            _appSettings = appSettings;
            _dataSources = dataSources;
            _configRepo = configRepo;
        }

        #endregion

        #region Private Methods

        private List<Setting> GetAllSettings()
        {
            // Entries are added in a fixed order of area: Application, Database, Config, then
            // Connection.
            var settings = new List<Setting>();

            settings.Add(new Setting { Area = "Application", SetttingName = "CurrentShipID", Value = _appSettings.GetCurrentShipID().ToString() });
            settings.Add(new Setting { Area = "Application", SetttingName = "OverrridenCurrentShipID", Value = _appSettings.ShipIsOverridden.ToString() });

            // Add them in as a "Database" setting so they can be modified from the UI...
            foreach (var setting in _appSettings.GetApplicationSettings())
            {
                settings.Add(new Setting { Area = "Database", SetttingName = setting.Key, Value = setting.Value });
            }

            // Only config-file keys starting with "CALLAREL" are shown; the match is
            // case-sensitive.
            foreach (var setting in ConfigurationManager.AppSettings.AllKeys.Where(x => x.StartsWith("CALLAREL")))
                settings.Add(new Setting { Area = "Config", SetttingName = setting, Value = ConfigurationManager.AppSettings[setting] });

            var connectionString = ConfigurationManager.ConnectionStrings["callarelEntities"];
            // The first 134 characters are dropped before parsing, so this assumes a fixed-length
            // prefix ahead of the provider settings; a shorter string throws
            // ArgumentOutOfRangeException, and a missing "callarelEntities" entry throws
            // NullReferenceException.
            var connSettingStr = connectionString.ConnectionString.Substring(134).Replace("\"", "");
            // Only key=value pairs survive, and any "password" or "pwd" key is dropped whatever its case or
            // surrounding spaces; a value holding '=' is cut at the first '='.
            var connectionSettings = connSettingStr.Split(';').Select(x => x.Split('=')).Where(y => y.Length > 1 && !string.Equals(y[0].Trim(), "password", StringComparison.OrdinalIgnoreCase) && !string.Equals(y[0].Trim(), "pwd", StringComparison.OrdinalIgnoreCase));

            foreach (var setting in connectionSettings)
                settings.Add(new Setting { Area = "Connection", SetttingName = setting[0], Value = setting[1] });

            return settings;
        }

        private string getTypeFriendlyName(ConcreteType type)
        {
            // Removes the last five characters, the length of "Model", without checking that the
            // name ends with it, and passes the rest to ExpandString. For example, a value named
            // "VesselModel" becomes the expansion of "Vessel". A name shorter than five characters
            // throws ArgumentOutOfRangeException.
            return type.ToString().Substring(0, type.ToString().Length - "Model".Length).ExpandString();
        }

        #endregion

    }

    /// <summary>
    /// One name/value row of the list built in GetAllSettings, where Area records which source the
    /// value came from.
    /// </summary>
    public class Setting
    {
        public string Area { get; set; }
        public string SetttingName { get; set; }
        public string Value { get; set; }
    }

}
