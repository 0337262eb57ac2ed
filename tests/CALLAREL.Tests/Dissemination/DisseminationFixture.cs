/*
 * Gives a test its own scratch folder and changes application settings through the repository. It
 * records each key's value from before the test so that Dispose can write it back over a plain
 * MySQL connection and then delete the folder. Settings changed later through Set are restored in
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Entity.Core.EntityClient;
using CALLAREL.AppSettingsRepositories;
using MySql.Data.MySqlClient;

namespace CALLAREL.Tests.Dissemination
{
    /// <summary>
    /// Application settings of database callarel changed for a test and put back on Dispose, and a
    /// scratch folder for DefaultCALLARELFolder.
    /// </summary>
    internal sealed class TestSettings : IDisposable
    {
        private readonly AppSettingsRepository _repo = new AppSettingsRepository();
        // Read now: some jobs under Mono leave this process reading another configuration.
        private readonly string _connection = new EntityConnectionStringBuilder(System.Configuration.ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString).ProviderConnectionString;
        /// <summary>
        /// Holds each changed key's value from before its first change. A null value means the key
        /// had no value, so Dispose deletes that key's row instead of updating it.
        /// </summary>
        private readonly Dictionary<string, string> _before = new Dictionary<string, string>();
        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callarel-" + Guid.NewGuid().ToString("N"))).FullName;

        public TestSettings(params string[] keyValues)
        {
            Set("DefaultCALLARELFolder", Folder);
            // The arguments are read as key, value pairs, so their count must be even.
            for (int i = 0; i < keyValues.Length; i += 2)
                Set(keyValues[i], keyValues[i + 1]);
        }

        public void Set(string key, string value)
        {
            // Only the first change of a key records its prior value, so a key set twice still
            // goes back to what it was before the test.
            if (!_before.ContainsKey(key))
                _before[key] = _repo.GetApplicationSetting(key);
            _repo.SetApplicationSetting(key, value);
        }

        public void Dispose()
        {
            using (var connection = new MySqlConnection(_connection))
            {
                connection.Open();
                foreach (var kv in _before)
                {
                    var command = new MySqlCommand(kv.Value == null ? "DELETE FROM app_settings WHERE setting_key = @key"
                        : "UPDATE app_settings SET setting_value = @value WHERE setting_key = @key", connection);
                    command.Parameters.AddWithValue("@key", kv.Key);
                    command.Parameters.AddWithValue("@value", kv.Value);
                    command.ExecuteNonQuery();
                }
            }
            // The folder and everything in it is deleted only after every recorded setting has
            // been written back.
            Directory.Delete(Folder, true);
        }
    }
}
