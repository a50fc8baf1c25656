using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.Services;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// One step of a database's schema: applied once, when the database is older than Version.
    /// </summary>
    public interface ISqlDatabaseVersionUpdater
    {
        int Version { get; }
        void Update(IDatabaseQueryable queryable);
    }

    /// <summary>
    /// An updater made of SQL statements run in order.
    /// </summary>
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        private readonly string[] _statements;

        public SqlScriptDatabaseVersionUpdater(int version, params string[] statements)
        {
            Version = version;
            _statements = statements;
        }

        public int Version { get; }

        public void Update(IDatabaseQueryable queryable)
        {
            foreach (var statement in _statements)
                queryable.ExecuteNonQuery(statement);
        }
    }

    /// <summary>
    /// Gives the database for a connection string, creating it when it does not exist.
    /// </summary>
    public interface ISqlDatabaseUpdateProviderFactory
    {
        ISqlDatabase GetOrCreateDatabase(string connectionString);
    }

    /// <summary>
    /// Reads and records the schema version of a named database.
    /// </summary>
    public interface ISqlDatabaseRegistryTableProvider
    {
        int? GetVersion(IDatabaseQueryable queryable, string databaseName);
        void SetVersion(IDatabaseQueryable queryable, string databaseName, int version);
    }

    /// <summary>
    /// Brings one database to its newest version when started: each newer updater runs in its own
    /// transaction together with the record of its version.
    /// </summary>
    public class SqlDatabaseUpdater : IService
    {
        private readonly ISqlDatabaseUpdateProviderFactory _factory;
        private readonly ISqlDatabaseRegistryTableProvider _registry;
        private readonly string _connectionString;
        private readonly ISqlDatabaseVersionUpdater[] _updaters;

        public SqlDatabaseUpdater(ISqlDatabaseUpdateProviderFactory factory, ISqlDatabaseRegistryTableProvider registry,
            string connectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
        {
            _factory = factory;
            _registry = registry;
            _connectionString = connectionString;
            DatabaseName = databaseName;
            _updaters = updaters.OrderBy(u => u.Version).ToArray();
        }

        public string DatabaseName { get; }

        public async Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var database = _factory.GetOrCreateDatabase(_connectionString);
            foreach (var updater in _updaters)
            {
                using (var transaction = await database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (updater.Version <= (_registry.GetVersion(transaction, DatabaseName) ?? 0))
                        continue;
                    updater.Update(transaction);
                    _registry.SetVersion(transaction, DatabaseName, updater.Version);
                    transaction.Commit();
                }
            }
            return ServiceStartResult.Successfull;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }

    public static class SqlDatabaseUpdaterContainerBuilderExtensions
    {
        /// <summary>
        /// Registers a SqlDatabaseUpdater for the database; the host starts it before anything uses
        /// the database.
        /// </summary>
        public static void RegisterSqlDatabaseUpdater<TFactory, TRegistry>(
            this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString,
            string databaseName,
            ISqlDatabaseVersionUpdater[] updaters)
            where TFactory : ISqlDatabaseUpdateProviderFactory
            where TRegistry : ISqlDatabaseRegistryTableProvider
        {
            builder.Register(c => new SqlDatabaseUpdater(c.Resolve<TFactory>(), c.Resolve<TRegistry>(),
                    getConnectionString(c), databaseName, updaters))
                .SingleInstance();
        }
    }
}
