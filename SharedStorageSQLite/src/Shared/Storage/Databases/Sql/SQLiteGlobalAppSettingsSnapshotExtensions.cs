/*
 * Returns the configured connection string for a database. If none is configured, it builds one
 * from the data directory and the database's "name" setting, falling back to the default file
 * name.
 */
using System;
using System.IO;
using Autofac;
using Autofac.Builder;
using Oblatix.ManicTime.Shared;
using Shared.Storage.SQLite;

namespace Shared.Storage.Databases.Sql
{
    public static class SQLiteGlobalAppSettingsSnapshotExtensions
    {
        public static String GetSQLiteConnectionString(
            this IGlobalAppSettingsSnapshot appSettingsSnapshot,
            String databaseName,
            String databaseType,
            String defaultDatabaseFileName = "ManicTimeCore.db")
        {
            String connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
            if(connectionString == null)
            {
                // Example: with no connection string and no "name" setting, the result is "Data
                // Source=" plus the full path of the data directory joined with the default file
                // name.
                String sqliteDatabaseName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;
                connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), sqliteDatabaseName));
            }

            return connectionString;
        }
    }
}
