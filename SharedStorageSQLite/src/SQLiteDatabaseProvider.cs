/*
 * Implements ISqlDatabaseProvider for SQLite. It combines a platform-specific
 * ISQLiteDatabaseProvider, which creates connections, resolves file paths and classifies
 * exceptions, with a pooling layer keyed by connection string. GetDatabase goes through that
 * layer, which calls CreateConnectionPoolFromConnectionString to build a pool and
 * CreateDatabaseFromConnectionPool to wrap it. GetNonConnectionPooledDatabase instead opens a
 * fresh connection per request and disposes it on release. Dispose uses a lock and a flag so the
 * pooling layer is disposed at most once.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
    {
        private readonly Object _syncRoot = new Object();
        private readonly ISQLiteDatabaseProvider _databaseProvider;
        private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
        private Boolean _isDisposed;

        public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
            _databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(
                CreateConnectionPoolFromConnectionString,
                CreateDatabaseFromConnectionPool);
        }

        ISqlDatabase ISqlDatabaseProvider.GetDatabase(String connectionString)
        {
            return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            return _databaseProvider.GetExceptionType(ex);
        }

        public String GetServerInfoSql()
        {
            // The || operator joins the literal 'SQLite ' to the string returned by
            // sqlite_version().
            return "select 'SQLite ' || sqlite_version()";
        }

        public SQLiteDatabase GetNonConnectionPooledDatabase(String connectionString)
        {
            // Opening runs on the thread pool under the caller's token. If Open throws, the new
            // connection is disposed before the rethrow so a failed open keeps no handle, and the
            // release delegate disposes the connection.
            return new SQLiteDatabase(ct =>
                Task.Run(() =>
                {
                    IDbConnection dbConnection = _databaseProvider.CreateConnection(connectionString);
                    try
                    {
                        dbConnection.Open();
                    }
                    catch
                    {
                        dbConnection.Dispose();
                        throw;
                    }
                    return dbConnection;
                }, ct),
                c => c.Dispose());
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
        }

        public void Dispose()
        {
            lock(_syncRoot)
            {
                if(_isDisposed)
                {
                    return;
                }

                _databaseProviderWithConnectionPool.Dispose();
                _isDisposed = true;
            }
        }

        private DbConnectionPool CreateConnectionPoolFromConnectionString(String connectionString)
        {
            // The pool name is "SQLite:" plus the database file name without its extension. For
            // example, a path ending in data/Core.db gives "SQLite:Core".
            return new DbConnectionPool(
                () => _databaseProvider.CreateConnection(connectionString),
                1,
                10,
                TimeSpan.FromMinutes(1),
                String.Format("SQLite:{0}", Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString))));
        }

        private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
        {
            // The method groups bind this pool's get and release, so connections taken through the
            // database are handed back to the same pool.
            return new SQLiteDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }
    }
}
