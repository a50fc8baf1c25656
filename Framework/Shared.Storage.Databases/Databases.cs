/*
 * Runs SQL through ADO.NET: DatabaseQueryable builds commands with '@'-prefixed parameters on one
 * connection, DatabaseConnection and DatabaseTransaction wrap a connection and hand it to a
 * release delegate once on dispose, and DatabaseTransactionHelper opens a connection and begins a
 * transaction, releasing the connection if beginning fails. A transaction must be committed before
 * disposal or its work is rolled back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A named value for a query; the name is used without its prefix, as in "@Name".
    /// </summary>
    public class DbQueryParameter
    {
        private DbQueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }

        public static DbQueryParameter Create(string name, object value)
        {
            return new DbQueryParameter(name, value);
        }
    }

    public interface IDatabaseQueryable
    {
        object ExecuteScalar(string sql, params DbQueryParameter[] parameters);
        int ExecuteNonQuery(string sql, params DbQueryParameter[] parameters);
        List<T> ExecuteReader<T>(string sql, Func<IDataRecord, T> read, params DbQueryParameter[] parameters);
    }

    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }

    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        void Commit();
    }

    public static class DbValueExtensions
    {
        public static int AsInt32(this object value)
        {
            // Convert.ToInt32 gives 0 for null, throws InvalidCastException for DBNull and
            // OverflowException beyond the int range; a long 7 from a count query gives 7.
            return Convert.ToInt32(value);
        }

        public static int? AsNullableInt32(this object value)
        {
            // Both null and DBNull mean no value: ExecuteScalar returns null when no row comes
            // back and DBNull for a SQL NULL.
            return value == null || value is DBNull ? (int?)null : Convert.ToInt32(value);
        }
    }

    /// <summary>
    /// Runs commands on one connection, inside a transaction when one is given.
    /// </summary>
    public abstract class DatabaseQueryable : IDatabaseQueryable
    {
        private readonly IDbConnection _connection;
        private readonly IDbTransaction _transaction;
        /// <summary>
        /// Maps a parameter value's runtime type to the DbType set on the command parameter.
        /// </summary>
        private readonly Func<Type, DbType> _getDbType;

        protected DatabaseQueryable(ISqlDatabase database, IDbConnection connection, IDbTransaction transaction, Func<Type, DbType> getDbType)
        {
            Database = database;
            _connection = connection;
            _transaction = transaction;
            _getDbType = getDbType;
        }

        public ISqlDatabase Database { get; }

        /// <summary>
        /// Exposed so the wrappers can pass this connection to their release delegate.
        /// </summary>
        protected IDbConnection Connection => _connection;

        public object ExecuteScalar(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteScalar();
        }

        public int ExecuteNonQuery(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteNonQuery();
        }

        public List<T> ExecuteReader<T>(string sql, Func<IDataRecord, T> read, params DbQueryParameter[] parameters)
        {
            // All rows are read into the list before returning, so the reader and command are
            // disposed by the time the caller sees the results; the read delegate must copy what
            // it needs from the record, which moves on at each Read.
            var result = new List<T>();
            using (var command = CreateCommand(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add(read(reader));
            }
            return result;
        }

        private IDbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            // Enlists the command in the transaction when there is one; null for a plain
            // connection.
            command.Transaction = _transaction;
            foreach (var parameter in parameters)
            {
                var dbParameter = command.CreateParameter();
                // Parameter names carry no prefix; "UserId" becomes "@UserId", matching "@UserId"
                // in the SQL.
                dbParameter.ParameterName = "@" + parameter.Name;
                // A null value has no runtime type, so its DbType is left to the provider.
                if (parameter.Value != null)
                    dbParameter.DbType = _getDbType(parameter.Value.GetType());
                // ADO.NET sends SQL NULL for DBNull.Value; a plain null would count as an unset
                // value.
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }
    }

    /// <summary>
    /// An open connection; disposing it hands the connection to the release delegate.
    /// </summary>
    public class DatabaseConnection : DatabaseQueryable, IDatabaseConnection
    {
        private readonly Action<IDbConnection> _release;
        /// <summary>
        /// Int flag for Interlocked: 0 while live, 1 once disposed.
        /// </summary>
        private int _disposed;

        public DatabaseConnection(ISqlDatabase database, IDbConnection connection, Func<Type, DbType> getDbType, Action<IDbConnection> release)
            : base(database, connection, null, getDbType)
        {
            _release = release;
        }

        public void Dispose()
        {
            // Only the first Dispose, even among concurrent calls, runs the release delegate, so
            // the connection is never handed back twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _release(Connection);
        }
    }

    /// <summary>
    /// A transaction on its own connection; disposing it without Commit rolls it back, then the
    /// connection goes to the release delegate.
    /// </summary>
    public class DatabaseTransaction : DatabaseQueryable, IDatabaseTransaction
    {
        private readonly IDbTransaction _transaction;
        private readonly Action<IDbConnection> _release;
        private bool _committed;
        private int _disposed;

        public DatabaseTransaction(ISqlDatabase database, IDbTransaction transaction, Func<Type, DbType> getDbType, Action<IDbConnection> release)
            : base(database, transaction.Connection, transaction, getDbType)
        {
            _transaction = transaction;
            _release = release;
        }

        protected virtual int MaxInsertBatchSize => 100;

        protected virtual int QueryBatchSize => 100;

        public void Commit()
        {
            _transaction.Commit();
            // Set only after Commit returns; if Commit throws, Dispose still attempts a rollback.
            _committed = true;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            try
            {
                // Uncommitted work is rolled back here, so leaving a using block by an exception
                // undoes it.
                if (!_committed)
                    _transaction.Rollback();
                _transaction.Dispose();
            }
            finally
            {
                // In finally so the connection goes back even when Rollback or Dispose throws.
                _release(Connection);
            }
        }
    }

    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// Opens a connection and begins a transaction on it; when beginning fails the connection
        /// is released and the error rethrown.
        /// </summary>
        public static async Task<IDbTransaction> StartTransactionAsync(
            Func<CancellationToken, Task<IDbConnection>> openConnectionAsync,
            Action<IDbConnection> releaseConnection,
            Func<IDbConnection, IDbTransaction> beginTransaction,
            CancellationToken cancellationToken)
        {
            // If opening fails there is nothing to release and the error passes straight up.
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // On success the caller owns both the transaction and its connection and must
                // release the connection later.
                return beginTransaction(connection);
            }
            catch
            {
                releaseConnection(connection);
                throw;
            }
        }
    }
}
