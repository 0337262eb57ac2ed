// Stand-in for MySql.Data.MySqlClient.MySqlProviderServices of MySQL Connector/NET's EF6 provider
// (MySql.Data.EntityFramework), which no registry here serves: EF6's entry point to MySQL through MySql.Data.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using MySql.Data.EntityFramework;

namespace MySql.Data.MySqlClient
{
    public sealed class MySqlProviderServices : DbProviderServices
    {
        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            CreateCommandDefinition(SqlGenerator.CreateCommand(commandTree));

        // One manifest serves MySQL 5.7+ and MariaDB 10.x, so the server is not asked for its version.
        protected override string GetDbProviderManifestToken(DbConnection connection) => "5.7";

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new MySqlProviderManifest(manifestToken);
    }
}
