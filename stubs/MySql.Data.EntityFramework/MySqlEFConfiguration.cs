// Stand-in for MySql.Data.EntityFramework.MySqlEFConfiguration of MySQL Connector/NET's EF6 provider, which no
// registry here serves: code-based EF6 configuration for invariant name MySql.Data.MySqlClient, so that no
// machine-wide or app.config registration is needed.
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    public class MySqlEFConfiguration : DbConfiguration
    {
        public const string ProviderName = "MySql.Data.MySqlClient";

        public MySqlEFConfiguration()
        {
            SetProviderFactory(ProviderName, MySqlClientFactory.Instance);
            SetProviderServices(ProviderName, MySqlProviderServices.Instance);
            SetExecutionStrategy(ProviderName, () => new MySqlExecutionStrategy());
            AddInterceptor(new ConvertingReaders());
        }
    }

    /// <summary>
    /// Runs each operation once. It reports RetriesOnFailure so that EF buffers every result before handing it on:
    /// MySQL allows one open reader per connection, and lazy loading queries while a result is being read.
    /// </summary>
    public class MySqlExecutionStrategy : IDbExecutionStrategy
    {
        public bool RetriesOnFailure => true;

        public void Execute(Action operation) => operation();

        public TResult Execute<TResult>(Func<TResult> operation) => operation();

        public Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken) => operation();

        public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> operation, CancellationToken cancellationToken) => operation();
    }
}
