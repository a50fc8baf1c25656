/*
 * Runs the client as a console host. It reads the settings path from the first argument or uses
 * settings.json beside the executable, and builds an Autofac container. It prints synchronization
 * status events, awaits every registered SqlDatabaseUpdater in turn, then starts the two services
 * in a fixed order. It waits for Ctrl+C or end of standard input and stops the services in reverse
 * order. The container is disposed before the settings because of how the using blocks nest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.HttpRequestSending;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Services;
using Shared.Storage;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace Host
{
    /// <summary>
    /// The start: builds the container from a settings file, brings the database up to date,
    /// starts the services, and prints each synchronization status until Ctrl+C or end of input.
    /// </summary>
    public static class Program
    {
        public static IContainer BuildContainer(GlobalAppSettings settings)
        {
            // A delegate rather than a string: the connection string is read from the settings
            // snapshot resolved at the time each database is requested.
            Func<IComponentContext, string> connectionString = c => c.Resolve<IGlobalAppSettingsSnapshot>().GetSQLiteConnectionString("Core", "SQLite");
            var builder = new ContainerBuilder();
            builder.RegisterInstance(settings);
            // With no lifetime given, Autofac resolves a new snapshot from settings.Current on
            // every request, so later resolutions see the settings as they are then.
            builder.Register(c => c.Resolve<GlobalAppSettings>().Current).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterSQLiteStorage();
            // Uses the same connection string delegate and database name as the ISqlDatabase
            // registration below, so the updaters and the code reading data work on the same
            // SQLite database.
            builder.RegisterDatabaseUpdater(connectionString, "Core", StorageSchema.All);
            // The provider is cast to ISqlDatabaseProvider before GetDatabase is called. Each
            // ISqlDatabase is built from the connection string as it stands at resolution time.
            builder.Register(c => ((ISqlDatabaseProvider)c.Resolve<SQLiteDatabaseProvider>()).GetDatabase(connectionString(c))).As<ISqlDatabase>();
            builder.RegisterType<SQLiteSequence>().As<ISqlSequence>();
            builder.RegisterType<DocumentDatabase>();
            // Under SingleInstance, one TimelineService object serves the class itself,
            // ITimelineService and ITimelineCache, so state cached through one is seen through the
            // others.
            builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().As<ITimelineCache>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            builder.RegisterType<EventPublisher>().As<IEventPublisher>().SingleInstance();
            builder.RegisterType<UrlCache>().SingleInstance();
            builder.RegisterType<HttpRequestSenderCache>().SingleInstance();
            builder.RegisterType<ServerHttpRetryPolicy>().As<IServerHttpRetryPolicy>().SingleInstance();
            builder.RegisterType<SynchronizationService>().SingleInstance();
            builder.RegisterType<TimelineMasterAndReplicaChangeService>().SingleInstance();
            // Autofac uses the last registration for a service by default, so any service these
            // modules register again replaces the matching registration above.
            builder.RegisterModule<ClientStorageModule>();
            builder.RegisterModule<ClientStorageServerCommunicationModule>();
            builder.RegisterModule<SynchronizationModule>();
            return builder.Build();
        }

        public static async Task<int> Main(string[] args)
        {
            var settingsPath = args.Length > 0 ? args[0] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            using (var settings = new GlobalAppSettings(settingsPath))
            using (var container = BuildContainer(settings))
            {
                // The subscription is made before the updaters and services start, so status
                // changes raised while starting are printed too. With no exception, the last
                // column is empty.
                container.Resolve<IEventPublisher>().GetEvent<TimelineSynchronizationStatusChanged>().Subscribe(e =>
                    Console.WriteLine("{0:u} {1} {2} {3} {4}", DateTime.UtcNow, e.ChangeType, e.Timeline.Home, e.Timeline.SchemaName, e.Exception?.Message));

                // Updaters run one at a time, and each is awaited before the services start.
                foreach (var updater in container.Resolve<IEnumerable<SqlDatabaseUpdater>>())
                    await updater.StartAsync(CancellationToken.None).ConfigureAwait(false);
                // The array order sets the start order; shutdown walks it backwards.
                var services = new IService[] { container.Resolve<SynchronizationService>(), container.Resolve<TimelineMasterAndReplicaChangeService>() };
                foreach (var service in services)
                    await service.StartAsync(CancellationToken.None).ConfigureAwait(false);
                Console.WriteLine("Started; data in {0}. Ctrl+C or end of input stops.", settings.Current.DataDir());

                var stop = new TaskCompletionSource<bool>();
                // Setting Cancel keeps the process alive so the stop path below runs. TrySetResult
                // lets Ctrl+C and end of input both fire without throwing.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.TrySetResult(true); };
                // ReadLine returns null at end of input. The thread is a background thread, so a
                // thread still blocked in ReadLine does not keep the process from exiting.
                new Thread(() => { while (Console.ReadLine() != null) { } stop.TrySetResult(true); }) { IsBackground = true }.Start();
                await stop.Task.ConfigureAwait(false);

                foreach (var service in services.AsEnumerable().Reverse())
                    await service.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            return 0;
        }
    }
}
