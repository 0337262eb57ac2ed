using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CALLAREL.Exceptions;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.AppSettingsRepositories
{
    /// <inheritdoc/>
    public class AppSettingsRepository : IAppSettingsRepository
    {
        public const string DEFAULT_CALLAREL_FOLDER_MISSING_MSG = "The application setting DefaultCALLARELFolder is missing from app_settings.";

        private const string CurrentShipIdKey = "CurrentShipID";
        private const string ShipOverrideVariable = "DevCurrentShipID";
        private const string OutputFileNameFormatKey = "OutputFileNameFormat";

        public bool ShipIsOverridden => getOverriddenShipID().HasValue;

        public int GetCurrentShipID()
        {
            // The environment override wins over the database setting whenever it parses as a
            // number.
            int? overridden = getOverriddenShipID();
            if (overridden.HasValue)
                return overridden.Value;

            // A missing key gives null, which fails to parse, so missing and non-numeric values
            // both throw here.
            if (!int.TryParse(GetApplicationSetting(CurrentShipIdKey), out int shipID))
                throw new MissingApplicationSettingException($"The application setting {CurrentShipIdKey} is missing from app_settings or is not a number.");
            return shipID;
        }

        public string GetApplicationSetting(string key)
        {
            // Each call opens its own context, so every read goes to the database and nothing is
            // cached.
            using (var context = new callarelEntities())
            {
                // Find looks up the primary key; an absent key gives null rather than throwing.
                return context.app_settings.Find(key)?.setting_value;
            }
        }

        public void SetApplicationSetting(string key, string value)
        {
            using (var context = new callarelEntities())
            {
                // Adds the key when it is absent and overwrites it otherwise.
                var setting = context.app_settings.Find(key);
                if (setting == null)
                    context.app_settings.Add(new app_settings { setting_key = key, setting_value = value });
                else
                    setting.setting_value = value;
                context.SaveChanges();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> GetApplicationSettings()
        {
            using (var context = new callarelEntities())
            {
                // The first ToList pulls rows into memory, because LINQ to Entities cannot
                // translate a constructor with arguments. The second ToList keeps the result
                // usable once the context is disposed.
                return context.app_settings.OrderBy(s => s.setting_key).ToList()
                    .Select(s => new KeyValuePair<string, string>(s.setting_key, s.setting_value)).ToList();
            }
        }

        public string GetOutputFilename(string name, DateTime start, string kind, string ext)
        {
            // Characters a file name cannot hold become '_'. A missing or unreadable format is 0,
            // as the readers of these files (NCEI packager, raw file export) take it.
            string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            // With kind "raw" and ext "csv" the suffix is ".raw.csv"; with no kind it is ".csv". A
            // name of "a/b" becomes "a_b".
            string suffix = (string.IsNullOrEmpty(kind) ? "" : "." + kind) + "." + ext;
            int.TryParse(GetApplicationSetting(OutputFileNameFormatKey), out int format);

            // Formats 0 and 1 write the "u" date with dots for the colons a file name cannot hold.
            switch (format)
            {
                case 0:
                    // The double space between the time and the name is part of the format.
                    return $"{start.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture)}Z  {safeName}{suffix}";
                case 1:
                    return $"{safeName}  {start.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture)}Z{suffix}";
                case 2:
                    // SpecifyKind takes start as UTC whatever its Kind, so a local time is not
                    // shifted before the seconds are counted.
                    return $"{new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).ToUnixTimeSeconds()}_{safeName}{suffix}";
                case 3:
                    return $"{start.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)}Z_{safeName}{suffix}";
                default:
                    // A stored number outside 0 to 3 throws, unlike an unreadable value, which
                    // falls back to 0.
                    throw new ArgumentException($"{OutputFileNameFormatKey} {format} is not a known output file name format");
            }
        }

        private static int? getOverriddenShipID()
        {
            // Same rule as the log layout renderer (CALLAREL.Tracing): an unparsable value is no override.
            string value = Environment.GetEnvironmentVariable(ShipOverrideVariable);
            return value != null && int.TryParse(value, out int shipID) ? shipID : (int?)null;
        }
    }
}
