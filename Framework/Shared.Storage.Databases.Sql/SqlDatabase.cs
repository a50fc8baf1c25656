/*
 * Defines the database and provider contracts and a cache that keeps one connection pool, and one
 * database built over it, per connection string. GetDatabase fills the cache on first use;
 * CloseConnectionPoolAsync closes idle connections but keeps the entries, while Dispose disposes
 * every pool and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabase
    {
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }

    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(string connectionString);
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
        string GetServerInfoSql();
    }

    public enum SqlDatabaseExceptionType
    {
        UniqueConstraintViolation
    }

    /// <summary>
    /// Keeps one connection pool, and one database on it, per connection string.
    /// </summary>
    public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
    {
        private readonly Func<string, DbConnectionPool> _createConnectionPool;
        private readonly Func<DbConnectionPool, TDatabase> _createDatabase;
        /// <summary>
        /// Keyed by the exact connection string, so two strings differing only in case or spacing
        /// get separate pools.
        /// </summary>
        private readonly Dictionary<string, Tuple<DbConnectionPool, TDatabase>> _databases = new Dictionary<string, Tuple<DbConnectionPool, TDatabase>>();

        public SqlDatabaseProviderWithConnectionPool(Func<string, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, TDatabase> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public TDatabase GetDatabase(string connectionString)
        {
            lock (_databases)
            {
                // Checked and filled under the lock, so concurrent first calls build only one
                // pool; if building throws, nothing is stored and the next call tries again.
                if (!_databases.TryGetValue(connectionString, out var entry))
                {
                    var pool = _createConnectionPool(connectionString);
                    entry = Tuple.Create(pool, _createDatabase(pool));
                    _databases.Add(connectionString, entry);
                }
                return entry.Item2;
            }
        }

        public async Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            DbConnectionPool[] pools;
            lock (_databases)
                pools = _databases.Values.Select(e => e.Item1).ToArray();
            foreach (var pool in pools)
                await pool.CloseAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            lock (_databases)
            {
                foreach (var entry in _databases.Values)
                    entry.Item1.Dispose();
                // Cleared after disposing, so a later GetDatabase builds a fresh pool instead of
                // returning one over a disposed pool.
                _databases.Clear();
            }
        }
    }
}
