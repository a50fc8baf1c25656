/*
 * Drives client synchronization against an in-process TimelineServer started by StandIn, and runs
 * the built Host.exe under mono as a child process. SyncAsync performs one synchronization pass
 * for a setting. Other tests start SynchronizationService or TimelineMasterAndReplicaChangeService
 * in the background, collect TimelineSynchronizationStatusChanged events and wait with
 * StandIn.WaitUntilAsync. Changes, SendAsync and AddLocalAsync put changes on either side, and
 * LocalChangeIdsAsync and RemoteChangeIdsAsync read back full id lists so both sides can be
 * compared. Host tests talk to the child through its standard streams: they read status lines from
 * output or error, and close input to end it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests
{
    public class SyncTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Every setting here uses the Tags schema; only the server address and the home vary.
        /// </summary>
        private static SettingsServerTimeline Setting(string url, string home) => new SettingsServerTimeline { ServerUrl = url, SchemaName = "Tags", Home = home };

        /// <summary>
        /// The remote database and state handler come from the factory for this setting, and the
        /// local side comes from the container. maxBatchSize limits each batch, and the optional
        /// filter can end the pass early.
        /// </summary>
        private static Task SyncAsync(IContainer container, SettingsServerTimeline setting, int maxBatchSize, ITimelineSynchronizerMaxChangeIdFilterProvider filter = null)
        {
            var factory = container.Resolve<TimelineSynchronizationFactory>();
            return container.Resolve<TimelineSynchronizationService>().SynchronizeAsync(factory.CreateRemoteDatabase(setting),
                container.Resolve<ILocalTimelineSynchronizationDatabase>(), factory.CreateStateHandler(setting), maxBatchSize, false, filter, None);
        }

        /// <summary>
        /// The range is inclusive: Changes(3, 3) gives one change, and Changes(1, 2) gives two.
        /// </summary>
        private static Change[] Changes(int from, int to) => Enumerable.Range(from, to - from + 1)
            .Select(s => new Change(RandomSequence.Create(s), ChangeType.Insert, "Tag", s, null, new EntityValues { ["Name"] = "t" + s }, false, DateTime.UtcNow))
            .ToArray();

        /// <summary>
        /// Posts the changes with the given expected last change id (null for the first send to a
        /// new log). It returns their ids in order so tests can compare them with what each side
        /// holds later.
        /// </summary>
        private static async Task<string[]> SendAsync(ServerHttpClient client, string key, string expected, int from, int to)
        {
            var changes = Changes(from, to).Select(V3ChangeResource.Create).ToArray();
            await client.SendChangesAsync(key, new V3ChangesPostRequestResource { ExpectedLastChangeId = expected, Changes = changes }, None);
            return changes.Select(c => c.ChangeId).ToArray();
        }

        /// <summary>
        /// Appends under the timeline lock, expecting the current last public id, or null while the
        /// public log has no committed range.
        /// </summary>
        private static async Task AddLocalAsync(IContainer container, string key, Change[] changes)
        {
            using (var l = await container.Resolve<TimelineLockService>().LockAndGetTimelineForUpdateAsync(key, TimeSpan.FromSeconds(5), None))
                await l.AddPrivateChangesAsync(l.Timeline.PublicChangeLog.CommitedRange?.To, changes, None);
        }

        /// <summary>
        /// Reads up to 1000 public changes from the start, which covers every list these tests
        /// build.
        /// </summary>
        private static async Task<string[]> LocalChangeIdsAsync(IContainer container, string key) =>
            (await container.Resolve<ITimelineService>().GetNewPublicChangesAsync(key, null, 1000, None)).Changes.Select(c => c.ChangeId.Format()).ToArray();

        private static async Task<string[]> RemoteChangeIdsAsync(ServerHttpClient client, string key) =>
            (await client.GetChangesAsync(key, null, null, None)).Resource.Changes.Select(c => c.ChangeId).ToArray();

        /// <summary>
        /// Accepts changes up to MaxSequence and stops once a batch reaches it.
        /// </summary>
        private class UpToFilter : ITimelineSynchronizerMaxChangeIdFilterProvider
        {
            public int MaxSequence;
            /// <summary>
            /// Records, in order, the length of each batch the synchronizer offers.
            /// </summary>
            public readonly List<int> BatchSizes = new List<int>();

            /// <summary>
            /// With MaxSequence 3 and batches of 2, the first batch [1, 2] returns 2 and does not
            /// stop. The second batch [3, 4] returns 3 and stops, so only changes 1 to 3 are
            /// stored.
            /// </summary>
            public RandomSequence GetMaxChangeId(Change[] changes, out bool stop)
            {
                BatchSizes.Add(changes.Length);
                stop = changes.Any(c => c.ChangeId.Sequence >= MaxSequence);
                // Null is returned when every change in the batch is above MaxSequence.
                return changes.LastOrDefault(c => c.ChangeId.Sequence <= MaxSequence)?.ChangeId;
            }
        }

        [Fact]
        public async Task ServerTimeline_IsCreatedFilledPublishedAndRebuilt()
        {
            using (var server = StandIn.Start())
            {
                // With Server home, the first pass creates the timeline on the server and a local
                // replica that has a private log.
                var setting = Setting(server.Url, TimelineHome.Server);
                var container = await TestHost.CreateAsync(setting);
                var client = container.Resolve<ServerHttpClientFactory>().CreateHttpClient(server.Url, NoCredentials.Value, null);
                var events = new List<TimelineSynchronizationStatusChanged>();
                container.Resolve<IEventPublisher>().GetEvent<TimelineSynchronizationStatusChanged>().Subscribe(events.Add);
                var synchronization = container.Resolve<SynchronizationService>();
                await synchronization.StartAsync(None);
                // Waits for two status events from the first background pass, then stops the
                // service, so the later passes are only the explicit SyncAsync calls.
                await StandIn.WaitUntilAsync(() => events.Count == 2);
                await synchronization.StopAsync(None);
                Assert.Equal(TimelineStatusChangeType.Completed, events[1].ChangeType);

                var key = (await client.GetTimelinesAsync(null, false, server.EnvironmentId, "Tags", None)).Resource.Timelines.Single().TimelineKey;
                var replica = container.Resolve<ITimelineCache>().Timelines.Single();
                Assert.Equal(key, replica.TimelineKey);
                Assert.NotNull(replica.PrivateChangeLog);

                // Five changes, sequences 1 to 5, are posted to the server directly.
                var sent = await SendAsync(client, key, null, 1, 5);
                var filter = new UpToFilter { MaxSequence = 3 };
                // Batch size 2 with the filter gives batches of 2 and 2, and the pass stops after
                // storing changes 1 to 3.
                await SyncAsync(container, setting, 2, filter);
                Assert.Equal(new[] { 2, 2 }, filter.BatchSizes);
                Assert.Equal(sent.Take(3), await LocalChangeIdsAsync(container, key));
                // Without a filter, the next pass continues after 3 and fetches 4 and 5. The
                // replica records 5 as its last master sequence property.
                await SyncAsync(container, setting, 2);
                Assert.Equal(sent, await LocalChangeIdsAsync(container, key));
                Assert.Equal("5", (await container.Resolve<ITimelineService>().GetTimelineAsync(key, None)).Properties[TimelineProperty.LastMasterChangeSequence].Value);

                // Private changes 40 and 41 are written locally. The next pass publishes them as 6
                // and 7 after the server's five, pulls the same list back, and leaves the private
                // log with no committed range.
                await LocalChanges.InsertPrivateAsync(container, key, 40, 41);
                await SyncAsync(container, setting, 10);
                var published = await RemoteChangeIdsAsync(client, key);
                Assert.Equal(new[] { 6, 7 }, published.Skip(5).Select(id => RandomSequence.Parse(id).Sequence));
                Assert.Equal(published, await LocalChangeIdsAsync(container, key));
                Assert.Null((await container.Resolve<ITimelineService>().GetTimelineAsync(key, None)).PrivateChangeLog.CommitedRange);

                // Changes 8 to 10 are sent, and the server is garbage-collected with 9. The next
                // pass deletes the local timeline, and the one after that rebuilds it holding only
                // change 10.
                var later = await SendAsync(client, key, published.Last(), 8, 10);
                server.GarbageCollect(key, 9);
                await SyncAsync(container, setting, 10);
                Assert.Null(await container.Resolve<ITimelineService>().GetTimelineAsync(key, None));
                await SyncAsync(container, setting, 10);
                Assert.Equal(new[] { later.Last() }, await LocalChangeIdsAsync(container, key));
            }
        }

        [Fact]
        public async Task DeviceTimeline_IsPublishedUnderItsKeyAndKeptCurrent()
        {
            using (var server = StandIn.Start())
            {
                // With Device home, a local master is published under its own key, with the
                // device's environment id as home.
                var setting = Setting(server.Url, TimelineHome.Device);
                var container = await TestHost.CreateAsync(setting);
                var service = container.Resolve<ITimelineService>();
                var environmentId = container.Resolve<IDeviceInfoReader>().GetDeviceInfo().EnvironmentId;
                await service.CreateTimelineAsync(new CreateTimeline("device", "Device", environmentId, ChangeLogSchemas.Tag.Id, null), None);
                using (var l = await container.Resolve<TimelineLockService>().AquireLockAsync("device", None))
                    await service.CreateTimelineMasterAsync(l);
                await AddLocalAsync(container, "device", Changes(1, 2));

                // One pass creates "device" on the server with this device as home and sends
                // changes 1 and 2; the remote id list then equals the local one.
                await SyncAsync(container, setting, 100);
                var client = container.Resolve<ServerHttpClientFactory>().CreateHttpClient(server.Url, NoCredentials.Value, null);
                Assert.Equal(environmentId, (await client.GetTimelineAsync("device", None)).Resource.HomeEnvironment.EnvironmentId);
                Assert.Equal(await LocalChangeIdsAsync(container, "device"), await RemoteChangeIdsAsync(client, "device"));

                // A later local change, 3, goes up on the next pass, and both lists stay equal.
                await AddLocalAsync(container, "device", Changes(3, 3));
                await SyncAsync(container, setting, 100);
                Assert.Equal(await LocalChangeIdsAsync(container, "device"), await RemoteChangeIdsAsync(client, "device"));
            }
        }

        [Fact]
        public async Task Controller_ReportsEachSetting_AndGoesOnAfterAnError()
        {
            using (var server = StandIn.Start())
            {
                // FreePort leaves the port unbound and no server is started on it, so this setting
                // cannot connect.
                var down = Setting("http://127.0.0.1:" + StandIn.FreePort(), TimelineHome.Server);
                var up = Setting(server.Url, TimelineHome.Server);
                // Both settings go to one container, the failing one first.
                var container = await TestHost.CreateAsync(down, up);
                var events = new List<TimelineSynchronizationStatusChanged>();
                container.Resolve<IEventPublisher>().GetEvent<TimelineSynchronizationStatusChanged>().Subscribe(events.Add);

                var synchronization = container.Resolve<SynchronizationService>();
                await synchronization.StartAsync(None);
                // Four events cover both settings: Started and ErrorOccured for the unreachable
                // one, then Started and Completed for the working one. They arrive in setting
                // order, so an error does not stop the remaining settings.
                await StandIn.WaitUntilAsync(() => events.Count >= 4);
                await synchronization.StopAsync(None);

                Assert.Equal(new[] { TimelineStatusChangeType.Started, TimelineStatusChangeType.ErrorOccured, TimelineStatusChangeType.Started, TimelineStatusChangeType.Completed },
                    events.Take(4).Select(e => e.ChangeType).ToArray());
                Assert.Equal(new[] { down.ServerUrl, down.ServerUrl, up.ServerUrl, up.ServerUrl }, events.Take(4).Select(e => e.Timeline.ServerUrl));
                // Only the error event carries an exception.
                Assert.NotNull(events[1].Exception);
                Assert.Null(events[3].Exception);
            }
        }

        [Fact]
        public async Task MasterAndReplicaChange_RunsOnSettingsUpdates()
        {
            var directory = TempDir.Create();
            // No server is started here; the test checks the local master and replica change that
            // the setting drives.
            var setting = Setting("http://127.0.0.1:" + StandIn.FreePort(), TimelineHome.Device);
            var container = await TestHost.CreateInAsync(directory, setting);
            var service = container.Resolve<ITimelineService>();
            var environmentId = container.Resolve<IDeviceInfoReader>().GetDeviceInfo().EnvironmentId;
            // "uncovered" uses the Activity schema and gets public change 1 plus private change 7.
            // "covered" uses the Tag schema, which matches the setting's Tags, and is made master.
            await service.CreateTimelineAsync(new CreateTimeline("uncovered", "Replica", environmentId, ChangeLogSchemas.Activity.Id, null), None);
            await AddLocalAsync(container, "uncovered", Changes(1, 1));
            await LocalChanges.InsertPrivateAsync(container, "uncovered", 7);
            await service.CreateTimelineAsync(new CreateTimeline("covered", "Master", environmentId, ChangeLogSchemas.Tag.Id, null), None);
            using (var l = await container.Resolve<TimelineLockService>().AquireLockAsync("covered", None))
                await service.CreateTimelineMasterAsync(l);

            var changeService = container.Resolve<TimelineMasterAndReplicaChangeService>();
            await changeService.StartAsync(None);
            // The settings file is rewritten with the same timeline while the service runs, then
            // the test waits up to 30 seconds for "covered" to gain a private log.
            TestHost.WriteSettings(directory, setting);
            var cache = container.Resolve<ITimelineCache>();
            await StandIn.WaitUntilAsync(() => cache.Timelines.Single(t => t.TimelineKey == "covered").PrivateChangeLog != null);
            await changeService.StopAsync(None);

            // "uncovered" is now master: it has no private log, and its private change 7 follows
            // change 1 as sequence 2.
            var master = cache.Timelines.Single(t => t.TimelineKey == "uncovered");
            Assert.Null(master.PrivateChangeLog);
            Assert.Equal(2, master.PublicChangeLog.CommitedRange.To.Sequence);

            // A covered master becomes a replica even when no timeline is due to become master.
            await service.CreateTimelineAsync(new CreateTimeline("covered later", "Master", environmentId, ChangeLogSchemas.Tag.Id, null), None);
            using (var l = await container.Resolve<TimelineLockService>().AquireLockAsync("covered later", None))
                await service.CreateTimelineMasterAsync(l);
            // Runs the check directly rather than through a settings update.
            await container.Resolve<TimelineMasterAndReplicaChanger>().CheckTimelinesAsync(None);
            Assert.NotNull(cache.Timelines.Single(t => t.TimelineKey == "covered later").PrivateChangeLog);
        }

        [Fact]
        public async Task Host_GoesOnWhenAMasterAndReplicaCheckFails()
        {
            var directory = TempDir.Create();
            var settingsPath = Path.Combine(directory, "settings.json");
            // Builds the host's settings JSON: a data folder, an SQLite file in the test folder
            // with Default Timeout=1 so waits on a locked database end quickly, and the given
            // server timelines.
            Func<SettingsServerTimeline[], string> settings = timelines => new JObject
            {
                ["DataDir"] = "data",
                ["Databases"] = new JObject { ["Core.SQLite"] = new JObject { ["connectionString"] = "Data Source=" + Path.Combine(directory, "client.db") + ";Default Timeout=1" } },
                ["ServerTimelines"] = JArray.FromObject(timelines)
            }.ToString();
            // The host starts with no server timelines. The test's own container shares the
            // database file and creates "uncovered" before the host starts.
            File.WriteAllText(settingsPath, settings(new SettingsServerTimeline[0]));
            var container = Host.Program.BuildContainer(new GlobalAppSettings(settingsPath));
            await container.Resolve<SqlDatabaseUpdater>().StartAsync(None);
            var environmentId = container.Resolve<IDeviceInfoReader>().GetDeviceInfo().EnvironmentId;
            await container.Resolve<ITimelineService>().CreateTimelineAsync(new CreateTimeline("uncovered", "Replica", environmentId, ChangeLogSchemas.Activity.Id, null), None);

            using (var process = StartHost(settingsPath))
            {
                // The first output line must report startup before the test takes the database.
                Assert.StartsWith("Started", process.StandardOutput.ReadLine());
                // Another writer holds the database while a settings update makes the host check its timelines.
                using (var transaction = await container.Resolve<ISqlDatabase>().StartTransactionAsync(None))
                {
                    // A no-op update makes this transaction a writer, so the host finds the
                    // database locked until the transaction is disposed.
                    transaction.ExecuteNonQuery("update Timeline set Name = Name");
                    // Adding a Device setting makes the host check its timelines; the failure is
                    // expected on standard error as a line containing "locked". The error stream
                    // is read on another task so the wait is bounded at 30 seconds, and a null
                    // result means the stream ended first.
                    File.WriteAllText(settingsPath, settings(new[] { Setting("http://127.0.0.1:" + StandIn.FreePort(), TimelineHome.Device) }));
                    var failure = Task.Run(() => { string line; while ((line = process.StandardError.ReadLine()) != null && !line.Contains("locked")) { } return line; });
                    Assert.True(failure.Wait(30000));
                    Assert.NotNull(failure.Result);
                }
                // Closing standard input ends the host; exit code 0 shows it kept running through
                // the failed check.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static Process StartHost(string settingsPath)
        {
            // Runs Host.exe from the test output folder under mono, with both paths quoted. All
            // three streams are redirected so tests can read the output and end the host by
            // closing input.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe") + "\" \"" + settingsPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        private static string RunHost(string settingsPath)
        {
            using (var process = StartHost(settingsPath))
            {
                var output = new System.Text.StringBuilder();
                string line;
                // Collects output up to and including the first line that reports Completed or
                // ErrorOccured. If output ends first, line is null and only a blank line is added.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains(" Completed ") && !line.Contains(" ErrorOccured "))
                    output.AppendLine(line);
                output.AppendLine(line);
                // Closing input ends the host, and the test fails if the host is still running
                // after 30 seconds.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(30000));
                return output.ToString();
            }
        }

        [Fact]
        public void Host_SynchronizesWithTheShippedSettings_AndKeepsItsData()
        {
            using (var server = StandIn.Start())
            {
                var directory = TempDir.Create();
                var settingsPath = Path.Combine(directory, "settings.json");
                // Uses the settings.json copied beside the tests, with its fixed local address
                // replaced by this server's URL.
                File.WriteAllText(settingsPath, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")).Replace("http://127.0.0.1:8080", server.Url));

                var first = RunHost(settingsPath);
                Assert.Contains(" Started Server Tags", first);
                Assert.Contains(" Completed Server Tags", first);
                // The first run writes the environment id under the data folder.
                var environmentId = File.ReadAllText(Path.Combine(directory, "data", "environment-id"));

                // A second run completes with the same environment id and database file, and the
                // server still lists one timeline, so the second run did not create another.
                Assert.Contains(" Completed Server Tags", RunHost(settingsPath));
                Assert.Equal(environmentId, File.ReadAllText(Path.Combine(directory, "data", "environment-id")));
                Assert.True(File.Exists(Path.Combine(directory, "data", "client.db")));
                using (var web = new WebClient())
                    Assert.Single(JObject.Parse(web.DownloadString(server.Url + "/timelines"))["timelines"]);
            }
        }
    }
}
