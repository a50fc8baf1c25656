/*
 * Immutable pair of a connection string and a flag for connection pooling. Both are set only in
 * the constructor.
 */
using System;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseParameters
    {
        public SQLiteDatabaseParameters(String connectionString, Boolean useConnectionPool)
        {
            ConnectionString = connectionString;
            UseConnectionPool = useConnectionPool;
        }

        public String ConnectionString { get; private set; }

        public Boolean UseConnectionPool { get; private set; }
    }
}
