/*
 * Returns the connection string stored under a given name in the application's configuration
 * connection strings section.
 */
using System.Configuration;

namespace CALLAREL.AppConfiguration
{
    public static class ConnectionStringManager
    {
        public static string Get(string name) => ConfigurationManager.ConnectionStrings[name].ConnectionString;
    }
}
