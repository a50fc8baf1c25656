/*
 * Shared helpers for the tests. Each container is built by the host's own BuildContainer from a
 * settings file written into a new temporary folder, and its database schema is updated before
 * use. LocalChanges writes private change rows with SQL, StandIn runs TimelineServer in-process on
 * a free loopback port, and WaitUntilAsync polls background work up to a fixed limit. Test
 * parallelization is disabled for the whole assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Synchronization;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Xunit;
using StandInServer = TimelineServer.TimelineServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class TempDir
    {
        public static string Create()
        {
            // A new GUID in "N" form keeps each test's folder apart; the folders are not deleted.
            var path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The host's container on a settings file in a new folder, its database brought up to date.
    /// </summary>
    public static class TestHost
    {
        public static string WriteSettings(string directory, params SettingsServerTimeline[] timelines)
        {
            var path = Path.Combine(directory, "settings.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new { DataDir = "data", ServerTimelines = timelines }));
            return path;
        }

        public static Task<IContainer> CreateAsync(params SettingsServerTimeline[] timelines) => CreateInAsync(TempDir.Create(), timelines);

        public static async Task<IContainer> CreateInAsync(string directory, params SettingsServerTimeline[] timelines)
        {
            // The database updater finishes before the container is returned, because callers read
            // and write timelines at once.
            var container = Host.Program.BuildContainer(new GlobalAppSettings(WriteSettings(directory, timelines)));
            await container.Resolve<SqlDatabaseUpdater>().StartAsync(CancellationToken.None);
            return container;
        }
    }

    public static class LocalChanges
    {
        /// <summary>
        /// Writes private changes straight into a timeline's log, as nothing in the client does.
        /// </summary>
        public static async Task InsertPrivateAsync(IContainer container, string key, params int[] sequences)
        {
            using (var transaction = await container.Resolve<ISqlDatabase>().StartTransactionAsync(CancellationToken.None))
            {
                // All rows go into one transaction that is committed once at the end. Each row
                // gets IsPrivate 1 and a change id made from its sequence, so 100 yields sequence
                // 100.
                foreach (var sequence in sequences)
                    transaction.ExecuteNonQuery("insert into TimelineChange(TimelineKey, IsPrivate, ChangeId, ChangeType, EntityId, CreatedUtcTime) values(@Key, 1, @Id, 'Insert', 1, '2026-01-01T00:00:00Z')",
                        DbQueryParameter.Create("Key", key), DbQueryParameter.Create("Id", ManicTime.Storage.RandomSequence.Create(sequence).Format()));
                transaction.Commit();
            }
        }
    }

    public static class StandIn
    {
        /// <summary>
        /// Starts the server stand-in in-process on a free port.
        /// </summary>
        public static StandInServer Start(string serverVersion = "4.0", string user = null, string password = null, string auth = "bearer")
        {
            var server = new StandInServer(serverVersion, user, password, auth);
            server.Start(FreePort());
            return server;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped at once,
            // leaving the port unbound for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to 30 seconds for the condition.
        /// </summary>
        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            // 600 polls 50 ms apart make up the 30 seconds, and the final assert fails the test if
            // the condition still does not hold.
            for (var i = 0; i < 600 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }
    }
}
