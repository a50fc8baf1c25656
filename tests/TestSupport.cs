using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh folder under the temp directory for one test.
    /// </summary>
    public static class TempDir
    {
        public static string Create()
        {
            var path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace Tests
{
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;
    using Shared.Storage;
    using Shared.Storage.Databases.Sql;
    using Shared.Storage.DatabaseInitialization.Sql;
    using Shared.Storage.DocumentDb;
    using Shared.Storage.Sequences;
    using Shared.Storage.SQLite;
    using Shared.Storage.Timelines;

    /// <summary>
    /// A container with the stores on a new SQLite file, brought to the newest schema.
    /// </summary>
    public static class Storage
    {
        public static async Task<IContainer> CreateAsync()
        {
            var connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(TempDir.Create(), "client.db"));
            var builder = new ContainerBuilder();
            builder.RegisterSQLiteStorage();
            builder.RegisterDatabaseUpdater(c => connectionString, "Core", StorageSchema.All);
            builder.Register(c => ((ISqlDatabaseProvider)c.Resolve<SQLiteDatabaseProvider>()).GetDatabase(connectionString)).As<ISqlDatabase>();
            builder.RegisterType<SQLiteSequence>().As<ISqlSequence>();
            builder.RegisterType<DocumentDatabase>();
            builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().As<Shared.Storage.Timelines.Caching.ITimelineCache>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            var container = builder.Build();
            await container.Resolve<SqlDatabaseUpdater>().StartAsync(CancellationToken.None);
            return container;
        }
    }
}
