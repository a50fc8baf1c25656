using System.IO;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    /// <summary>
    /// Creates a missing SQLite file, with its folder, and gives its pooled database.
    /// </summary>
    public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
    {
        private readonly ISQLiteDatabaseProvider _sqliteDatabaseProvider;
        private readonly SQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseUpdateProviderFactory(ISQLiteDatabaseProvider sqliteDatabaseProvider, SQLiteDatabaseProvider databaseProvider)
        {
            _sqliteDatabaseProvider = sqliteDatabaseProvider;
            _databaseProvider = databaseProvider;
        }

        public ISqlDatabase GetOrCreateDatabase(string connectionString)
        {
            var path = _sqliteDatabaseProvider.GetDatabasePath(connectionString);
            // Only a missing file is created; an existing one is left as it is.
            if (!File.Exists(path))
            {
                // Does nothing when the folder exists. A path with no folder part makes
                // CreateDirectory throw.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                _sqliteDatabaseProvider.CreateDatabase(path);
            }
            return ((ISqlDatabaseProvider)_databaseProvider).GetDatabase(connectionString);
        }
    }
}
namespace Shared.Storage.SQLite.DatabaseRegistry
{
    /// <summary>
    /// Keeps each database's schema version in the DatabaseRegistry table, made when first needed.
    /// </summary>
    public class SQLiteDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
    {
        public int? GetVersion(IDatabaseQueryable queryable, string databaseName)
        {
            // The table is made on every read, so the first read on a new database works. Null
            // means no version is recorded for that name.
            queryable.ExecuteNonQuery("create table if not exists DatabaseRegistry(Name text not null primary key, Version integer not null)");
            return queryable.ExecuteScalar("select Version from DatabaseRegistry where Name = @Name",
                DbQueryParameter.Create("Name", databaseName)).AsNullableInt32();
        }

        public void SetVersion(IDatabaseQueryable queryable, string databaseName, int version)
        {
            // Name is the primary key, so this keeps one row per database, replacing the old
            // version.
            queryable.ExecuteNonQuery("insert or replace into DatabaseRegistry(Name, Version) values(@Name, @Version)",
                DbQueryParameter.Create("Name", databaseName), DbQueryParameter.Create("Version", version));
        }
    }
}
