/*
 * Implements the SQLite provider on Mono.Data.Sqlite. Data-source paths pass through
 * Paths.GetAbsolutePath both when read and when written, so callers deal in absolute paths.
 * Exceptions are classified by their SQLite error code.
 */
using System;
using System.Data;
using Oblatix.ManicTime.Shared;
using Mono.Data.Sqlite;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.Mac
{
    public class MacSQLiteDatabaseProvider : ISQLiteDatabaseProvider
    {
        #region  ISQLiteDatabaseProvider implementation 

        public string GetDatabasePath(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // Reads the path from the connection string's DataSource and resolves it, so relative
            // paths come back absolute.
            return Paths.GetAbsolutePath(builder.DataSource);
        }

        public string GetConnectionStringWithNewPath(string connectionString, string newPath)
        {
            // The other connection-string settings are kept; only DataSource is replaced with the
            // resolved new path.
            var builder = new SqliteConnectionStringBuilder(connectionString)
            {
                DataSource = Paths.GetAbsolutePath(newPath)
            };
            return builder.ConnectionString;
        }

        public void CreateDatabase(string databasePath)
        {
            SqliteConnection.CreateFile(databasePath);
        }

        public IDbConnection CreateConnection(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);

            // An empty or missing DataSource is passed through unchanged instead of being resolved
            // to a path.
            if (!string.IsNullOrEmpty(builder.DataSource))
            {
                builder.DataSource = Paths.GetAbsolutePath(builder.DataSource);
            }

            // Builds the connection object only; the caller opens it.
            return new SqliteConnection(builder.ConnectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            // Exceptions from other libraries return null, meaning the type is unknown.
            var sqlException = ex as SqliteException;
            if (sqlException == null)
            {
                return null;
            }

            // Any error carrying the Constraint code maps here; every other SQLite error returns
            // null.
            if (sqlException.ErrorCode == SQLiteErrorCode.Constraint)
            {
                return SqlDatabaseExceptionType.UniqueConstraintViolation;
            }

            return null;
        }

        #endregion

    }
}
