/*
 * Tests the SQLite storage layer added by RegisterSQLiteStorage: provider registration, pooled and
 * non-pooled databases, transactions, error classification, the connection pool, sequences,
 * connection-string settings and the versioned database updater. Each test instance has its own
 * temporary directory in _dir, and ConnectionString places database files inside it, so tests do
 * not share files. Most tests build a fresh container through BuildContainer, which can add extra
 * registrations before Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Mono.Data.Sqlite;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Mac;
using Xunit;

namespace Tests
{
    public class SQLiteStorageTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets a separate
        /// directory.
        /// </summary>
        private readonly string _dir = TempDir.Create();

        private static IContainer BuildContainer(Action<ContainerBuilder> configure = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterSQLiteStorage();
            // Extra registrations come after the storage ones, so in Autofac they take precedence
            // as the default for the same service.
            configure?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>
        /// Defaults to test.db; a name that includes subfolders is combined under _dir as given.
        /// </summary>
        private string ConnectionString(string name = "test.db") => SQLiteHelper.CreateConnectionString(Path.Combine(_dir, name));

        private static object Scalar(IDatabaseQueryable q, string sql) => q.ExecuteScalar(sql);

        [Fact]
        public void RegisterSQLiteStorage_FindsTheMacProviderOnce()
        {
            var builder = new ContainerBuilder();
            builder.RegisterSQLiteStorage();
            // Registering twice must not duplicate anything: each service keeps a single
            // registration and the provider resolves as one shared instance.
            builder.RegisterSQLiteStorage();
            var container = builder.Build();

            Assert.IsType<MacSQLiteDatabaseProvider>(container.Resolve<ISQLiteDatabaseProvider>());
            Assert.Same(container.Resolve<SQLiteDatabaseProvider>(), container.Resolve<SQLiteDatabaseProvider>());
            Assert.Single(container.ComponentRegistry.RegistrationsFor(new TypedService(typeof(SQLiteDatabaseProvider))));
            Assert.Single(container.ComponentRegistry.RegistrationsFor(new TypedService(typeof(ISQLiteDatabaseProvider))));
        }

        [Fact]
        public async Task PooledDatabase_QueriesCommitsRollsBackAndSharesThePool()
        {
            var provider = (ISqlDatabaseProvider)BuildContainer().Resolve<SQLiteDatabaseProvider>();
            var database = provider.GetDatabase(ConnectionString());
            // The same connection string yields the same database object, which is how its
            // connection pool is shared.
            Assert.Same(database, provider.GetDatabase(ConnectionString()));

            using (var connection = await database.OpenConnectionAsync(None))
                connection.ExecuteNonQuery("create table T(V integer)");
            using (var transaction = await database.StartTransactionAsync(None))
            {
                transaction.ExecuteNonQuery("insert into T(V) values(@V)", DbQueryParameter.Create("V", 1));
                transaction.Commit();
            }
            // This transaction is disposed without Commit, so the insert of 2 is rolled back and
            // only 1 remains.
            using (var transaction = await database.StartTransactionAsync(None))
                transaction.ExecuteNonQuery("insert into T(V) values(2)");

            using (var connection = await database.OpenConnectionAsync(None))
                Assert.Equal(new long[] { 1 }, connection.ExecuteReader("select V from T", r => r.GetInt64(0)));
        }

        [Fact]
        public async Task NonPooledDatabase_OpensItsOwnConnections()
        {
            var database = BuildContainer().Resolve<SQLiteDatabaseProvider>().GetNonConnectionPooledDatabase(ConnectionString());
            using (var connection = await database.OpenConnectionAsync(None))
                connection.ExecuteNonQuery("create table T(V integer)");
            using (var transaction = await database.StartTransactionAsync(None))
            {
                transaction.ExecuteNonQuery("insert into T(V) values(1)");
                // A second connection opened inside the uncommitted transaction sees 0 rows, so it
                // is a separate connection rather than the transaction's own.
                using (var other = await database.OpenConnectionAsync(None))
                    Assert.Equal(0, Scalar(other, "select count(*) from T").AsInt32());
                transaction.Commit();
            }
            using (var connection = await database.OpenConnectionAsync(None))
                Assert.Equal(1, Scalar(connection, "select count(*) from T").AsInt32());
        }

        [Fact]
        public async Task GetExceptionType_ClassifiesOnlyConstraintViolations()
        {
            var provider = (ISqlDatabaseProvider)BuildContainer().Resolve<SQLiteDatabaseProvider>();
            using (var connection = await provider.GetDatabase(ConnectionString()).OpenConnectionAsync(None))
            {
                connection.ExecuteNonQuery("create table T(V integer primary key)");
                connection.ExecuteNonQuery("insert into T(V) values(1)");
                // Two different failures: a duplicate primary key and a syntax error.
                var duplicate = Assert.ThrowsAny<Exception>(() => connection.ExecuteNonQuery("insert into T(V) values(1)"));
                var syntax = Assert.ThrowsAny<Exception>(() => connection.ExecuteNonQuery("selec 1"));

                Assert.Equal(SqlDatabaseExceptionType.UniqueConstraintViolation, provider.GetExceptionType(duplicate));
                // Only the constraint violation maps to a type; other SQLite errors and
                // non-database exceptions give null.
                Assert.Null(provider.GetExceptionType(syntax));
                Assert.Null(provider.GetExceptionType(new InvalidOperationException()));
            }
        }

        [Fact]
        public async Task ServerInfoSqlRuns_AndThePoolCloses()
        {
            var provider = BuildContainer().Resolve<SQLiteDatabaseProvider>();
            var database = ((ISqlDatabaseProvider)provider).GetDatabase(ConnectionString());
            using (var connection = await database.OpenConnectionAsync(None))
                Assert.StartsWith("SQLite 3.", (string)Scalar(connection, provider.GetServerInfoSql()));

            // Closing the pool frees the file so it can be deleted. The next open then creates an
            // empty database, so sqlite_master lists no tables.
            await provider.CloseConnectionPoolAsync(None);
            File.Delete(Path.Combine(_dir, "test.db"));
            using (var connection = await database.OpenConnectionAsync(None))
                Assert.Equal(0, Scalar(connection, "select count(*) from sqlite_master").AsInt32());
            // A second Dispose must not throw.
            provider.Dispose();
            provider.Dispose();
        }

        [Fact]
        public async Task ConnectionPool_WaitsWhileAllConnectionsAreOut()
        {
            // With both counts set to 1, the test expects only one connection to be handed out at
            // a time.
            var pool = new DbConnectionPool(() => new SqliteConnection(ConnectionString()), 1, 1, TimeSpan.FromMinutes(1), "test");
            var first = await pool.GetConnectionAsync(None);
            var second = pool.GetConnectionAsync(None);
            // The 100 ms pause gives the second request time to finish if it were not blocked.
            await Task.Delay(100);
            Assert.False(second.IsCompleted);

            pool.ReleaseConnection(first);
            // Releasing the connection hands that same object to the waiting request.
            Assert.Same(first, await second);
        }

        [Fact]
        public async Task SQLiteSequence_HandsOutBlocks()
        {
            var database = BuildContainer().Resolve<SQLiteDatabaseProvider>().GetNonConnectionPooledDatabase(ConnectionString());
            var sequence = new SQLiteSequence();
            using (var connection = await database.OpenConnectionAsync(None))
            {
                // Before the Sequence table exists, the update fails with a message naming the
                // sequence and block size.
                var error = Assert.Throws<InvalidOperationException>(() => sequence.GetNextValue(connection, "s", 5, false));
                Assert.Equal("Error updating sequence: s, 5", error.Message);

                StorageSchema.Sequence.Update(connection);
                Assert.Null(sequence.GetCurrentValue(connection, "s"));
                // Blocks of 5: the first call reserves 1 to 5 and returns 1, the second reserves 6
                // to 10 and returns 6, so the current value becomes 10.
                Assert.Equal(1, sequence.GetNextValue(connection, "s", 5, false));
                Assert.Equal(6, sequence.GetNextValue(connection, "s", 5, false));
                Assert.Equal(10, sequence.GetCurrentValue(connection, "s"));
                // Delete returns true when a row was removed and false when none was left.
                Assert.True(sequence.Delete(connection, "s"));
                Assert.False(sequence.Delete(connection, "s"));
            }
        }

        /// <summary>
        /// Snapshot with fixed values: ConnectionString for any database, Name only for the setting
        /// called "name", and Dir as the data directory.
        /// </summary>
        private class Settings : IGlobalAppSettingsSnapshot
        {
            public string ConnectionString, Name, Dir;
            public string GetConnectionString(string databaseName, string databaseType) => ConnectionString;
            public string GetDatabaseSetting(string databaseName, string databaseType, string settingName) => settingName == "name" ? Name : null;
            public string DataDir() => Dir;
        }

        [Fact]
        public void GetSQLiteConnectionString_PrefersTheExplicitOne()
        {
            // Precedence as asserted: an explicit connection string wins, then the name setting
            // under DataDir, then ManicTimeCore.db under DataDir for database Core.
            Assert.Equal("Data Source=x", new Settings { ConnectionString = "Data Source=x", Name = "n.db" }.GetSQLiteConnectionString("Core", "SQLite"));
            Assert.Equal("Data Source=" + Path.Combine(_dir, "n.db"), new Settings { Name = "n.db", Dir = _dir }.GetSQLiteConnectionString("Core", "SQLite"));
            Assert.Equal("Data Source=" + Path.Combine(_dir, "ManicTimeCore.db"), new Settings { Dir = _dir }.GetSQLiteConnectionString("Core", "SQLite"));
        }

        [Fact]
        public void MacProvider_HandlesPathsAndCreatesTheFile()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<SQLiteMacStorageModule>();
            var provider = builder.Build().Resolve<ISQLiteDatabaseProvider>();

            // A relative data source is resolved against the current directory.
            Assert.Equal(Path.Combine(Environment.CurrentDirectory, "a.db"), provider.GetDatabasePath("Data Source=a.db"));
            // Moving to a new path keeps the other keys, such as Version. The check ignores case,
            // so the key may be rewritten in another case.
            var moved = provider.GetConnectionStringWithNewPath("Data Source=a.db;Version=3", Path.Combine(_dir, "b.db"));
            Assert.Equal(Path.Combine(_dir, "b.db"), provider.GetDatabasePath(moved));
            Assert.Contains("version=3", moved.ToLowerInvariant());

            provider.CreateDatabase(Path.Combine(_dir, "b.db"));
            Assert.True(File.Exists(Path.Combine(_dir, "b.db")));
        }

        /// <summary>
        /// Counts Update calls so the test can see how many times version 2 was applied.
        /// </summary>
        private class CountingUpdater : ISqlDatabaseVersionUpdater
        {
            public int Runs;
            public int Version { get; set; }
            public void Update(IDatabaseQueryable queryable) => Runs++;
        }

        [Fact]
        public async Task DatabaseUpdater_CreatesTheDatabaseAndAppliesEachVersionOnce()
        {
            var counting = new CountingUpdater { Version = 2 };
            // The sub folder does not exist yet, so the updater has to create the database from
            // scratch.
            var connectionString = ConnectionString(Path.Combine("sub", "core.db"));
            var container = BuildContainer(b => b.RegisterDatabaseUpdater(c => connectionString, "Core", counting, StorageSchema.Sequence));

            // Running twice: after the first run the registry holds version 2, so the second run
            // applies nothing and Runs stays 1.
            await container.Resolve<SqlDatabaseUpdater>().StartAsync(None);
            await container.Resolve<SqlDatabaseUpdater>().StartAsync(None);

            Assert.Equal(1, counting.Runs);
            var provider = (ISqlDatabaseProvider)container.Resolve<SQLiteDatabaseProvider>();
            using (var connection = await provider.GetDatabase(connectionString).OpenConnectionAsync(None))
            {
                Assert.Equal(2, Scalar(connection, "select Version from DatabaseRegistry where Name = 'Core'").AsInt32());
                // The Sequence schema was applied, so the table exists, but it has no rows yet.
                Assert.Equal(0, Scalar(connection, "select count(*) from Sequence").AsInt32());
            }
        }
    }
}
