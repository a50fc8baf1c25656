/*
 * Exposes SQLite as an ISqlDatabase built from two delegates, one that opens a connection and one
 * that gives it back. The provider supplies either a pool's get/release pair or a direct
 * open/dispose pair. The explicit interface members await the public methods, so code holding the
 * concrete class gets the SQLite-specific return types.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabase : ISqlDatabase
    {
        private readonly Func<CancellationToken, Task<IDbConnection>> _openConnectionAsync;
        private readonly Action<IDbConnection> _releaseConnection;

        public SQLiteDatabase(Func<CancellationToken, Task<IDbConnection>> openConnectionAsync, Action<IDbConnection> releaseConnection)
        {
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Each wrapper gets the type mapping from DbTypeMap and the same release delegate, so
            // every connection goes back through the source it came from.
            return new DatabaseConnection(this, connection, DbTypeMap.GetDbType, _releaseConnection);
        }

        public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            // The helper opens a connection through the same open delegate, begins a transaction
            // on it, and is also given the release delegate.
            var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
                _openConnectionAsync,
                _releaseConnection,
                c => c.BeginTransaction(),
                cancellationToken
            ).ConfigureAwait(false);

            return new SQLiteDatabaseTransaction(this, transaction, _releaseConnection);
        }
    }
}
