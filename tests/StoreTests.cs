/*
 * Exercises the local storage layer, with a new host container for each test. It covers optimistic
 * concurrency on documents, expected-last-change-id checks on timeline change logs, renumbering
 * and publishing of private changes, master and replica conversion, and timeline locks, properties
 * and the cache. CreateReplicaAsync sets up most tests: it creates a Tag timeline, appends public
 * changes under a lock, and writes private changes numbered from 100 straight into the database.
 * Each later write goes through a lock obtained from TimelineLockService, while reads go through
 * TimelineService.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests
{
    public class StoreTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Timestamp is kept out of the serialized body and filled back in from document metadata
        /// by the configuration in the first test.
        /// </summary>
        public class Note
        {
            public string Text { get; set; }
            public string Timestamp { get; set; }
        }

        [Fact]
        public async Task DocumentUpdate_IsRefusedWhenTheTimestampMovedOrTheDocumentIsGone()
        {
            var documents = (await TestHost.CreateAsync()).Resolve<DocumentDatabase>();
            // Each write's timestamp is computed by parsing the current one and taking Next, so a
            // document must carry the stored timestamp to be updated; after a write, the stored
            // timestamp is copied back from metadata into the returned document.
            documents.Configure(DocumentConfiguration.Create<Note>()
                .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(n => n.Timestamp)
                .SetUpdateDocumentMetadata((n, m) => { n.Timestamp = m.Timestamp; return n; }));

            // The update starts from the created timestamp, and one Next step moves the sequence
            // to 2.
            var created = await documents.CreateAsync(new Note { Text = "a" }, None);
            var updated = await documents.UpdateAsync(new Note { Text = "b", Timestamp = created.Timestamp }, None);
            Assert.Equal(2, RandomSequence.Parse(updated.Timestamp).Sequence);

            // The created copy still carries the old timestamp, so the store refuses it with
            // DBConcurrencyException.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(created, None));
            // After deleting by the sequence parsed from the current timestamp, even the
            // up-to-date copy is refused, and a query over all documents returns nothing.
            await documents.DeleteByIdAsync<Note>(RandomSequence.Parse(updated.Timestamp), None);
            await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(updated, None));
            Assert.Empty(await documents.GetAsync<Note>(DocumentQuery.All, None));
        }

        /// <summary>
        /// Builds a Tag Insert whose change sequence and entity id are both the given number; for
        /// example, 3 gives sequence 3 with Name "t3".
        /// </summary>
        private static Change NewChange(int sequence) =>
            new Change(RandomSequence.Create(sequence), ChangeType.Insert, "Tag", sequence, null, new EntityValues { ["Name"] = "t" + sequence }, false, DateTime.UtcNow);

        /// <summary>
        /// For example, ("k", 2, 1) leaves public changes 1 and 2 and one private change 100. The
        /// null expected id is accepted because the log is still empty, and the private rows bypass
        /// the service through LocalChanges.
        /// </summary>
        private static async Task<(IContainer, TimelineService, TimelineLockService)> CreateReplicaAsync(string key, int publicChanges, int privateChanges)
        {
            var container = await TestHost.CreateAsync();
            var service = container.Resolve<TimelineService>();
            var locks = container.Resolve<TimelineLockService>();
            await service.CreateTimelineAsync(new CreateTimeline(key, "name", "env", ChangeLogSchemas.Tag.Id, null), None);
            using (var l = await locks.LockAndGetTimelineForUpdateAsync(key, TimeSpan.FromSeconds(1), None))
                await l.AddPrivateChangesAsync(null, Enumerable.Range(1, publicChanges).Select(NewChange).ToArray(), None);
            await LocalChanges.InsertPrivateAsync(container, key, Enumerable.Range(100, privateChanges).ToArray());
            return (container, service, locks);
        }

        [Fact]
        public async Task ChangeLogs_GuardTheExpectedLastChangeId()
        {
            var (_, service, locks) = await CreateReplicaAsync("k", 2, 1);
            var last = (await service.GetTimelineAsync("k", None)).PublicChangeLog.CommitedRange.To;

            using (var l = await locks.LockAndGetTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), None))
                await Assert.ThrowsAsync<DBConcurrencyException>(() => l.AddPrivateChangesAsync(null, new[] { NewChange(3) }, None));
            // Reading private changes also checks the expected last public id, so null is refused
            // here.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => service.GetPrivateChangesAsync("k", null, 10, None));
            // RandomSequence.Create(1) is a new id with sequence 1, not the stored one. It is
            // refused, while the stored id with sequence 1 works below, so a from-id must match a
            // stored change exactly and not only by sequence.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => service.GetNewPublicChangesAsync("k", RandomSequence.Create(1), 10, None));

            var batch = await service.GetNewPublicChangesAsync("k", null, 1, None);
            Assert.Equal(1, batch.Changes.Single().ChangeId.Sequence);
            // Reading from change 1 yields only change 2; private change 100 is not in the public
            // log.
            Assert.Equal("t2", (await service.GetNewPublicChangesAsync("k", batch.Changes[0].ChangeId, 10, None)).Changes.Single().NewValues["Name"]);
            Assert.Empty((await service.GetNewPublicChangesAsync("k", last, 10, None)).Changes);
        }

        [Fact]
        public async Task Normalizing_RenumbersPrivateChangesAfterTheExpectedId_AndPublishingDropsThem()
        {
            // Public changes 1 and 2, and private changes 100, 101 and 102.
            var (_, service, locks) = await CreateReplicaAsync("k", 2, 3);
            var last = (await service.GetTimelineAsync("k", None)).PublicChangeLog.CommitedRange.To;
            using (var l = await locks.LockAndGetTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), None))
            {
                // A null expected id gives false rather than an exception.
                Assert.False(await l.TryNormalizePrivateChangesAsync(null, 2, None));
                // With the right id, the first two private changes are renumbered to follow
                // sequence 2: 100 becomes 3, 101 becomes 4, and 102 keeps its number. Repeating
                // the call returns false.
                Assert.True(await l.TryNormalizePrivateChangesAsync(last, 2, None));
                Assert.False(await l.TryNormalizePrivateChangesAsync(last, 2, None));

                var privateChanges = await service.GetPrivateChangesAsync("k", last, 10, None);
                Assert.Equal(new[] { 3, 4, 100 + 2 }, privateChanges.Select(c => c.ChangeId.Sequence));
                Assert.All(privateChanges, c => Assert.True(c.IsPrivate));

                // Publishing the two renumbered changes moves the public end to change 4 and
                // starts the private log at 102, so published changes leave the private log.
                var timeline = await l.AddPrivateChangesAsync(last, privateChanges.Take(2).ToArray(), None);
                Assert.Equal(privateChanges[1].ChangeId, timeline.PublicChangeLog.CommitedRange.To);
                Assert.Equal(privateChanges[2].ChangeId, timeline.PrivateChangeLog.CommitedRange.From);
            }
        }

        [Fact]
        public async Task MasterAndReplica_Convert()
        {
            var (container, service, locks) = await CreateReplicaAsync("k", 2, 2);
            // Becoming master needs the lock. Afterwards there is no private log, and private
            // changes 100 and 101 follow in the public log as 3 and 4.
            using (var l = await locks.AquireLockAsync("k", None))
                await service.CreateTimelineMasterAsync(l);

            var master = container.Resolve<ITimelineCache>().Timelines.Single();
            Assert.Null(master.PrivateChangeLog);
            var all = (await service.GetNewPublicChangesAsync("k", null, 10, None)).Changes;
            Assert.Equal(new[] { 1, 2, 3, 4 }, all.Select(c => c.ChangeId.Sequence));

            // Back as a replica, the private log exists but has no committed range, and the public
            // log still ends at change 4.
            await service.CreateTimelineReplicaAsync("k", false);
            var replica = await service.GetTimelineAsync("k", None);
            Assert.NotNull(replica.PrivateChangeLog);
            Assert.Null(replica.PrivateChangeLog.CommitedRange);
            Assert.Equal(all.Last().ChangeId, replica.PublicChangeLog.CommitedRange.To);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateTimelineReplicaAsync("k", true));
        }

        [Fact]
        public async Task Locks_TimeOutWhileHeld_AndPropertiesAndTheCacheFollowWrites()
        {
            var (container, service, locks) = await CreateReplicaAsync("k", 0, 0);
            var cache = container.Resolve<ITimelineCache>();
            Assert.Equal("k", cache.Timelines.Single().TimelineKey);

            using (var l = await locks.LockAndGetTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), None))
            {
                // While the first lock is held, a second request gives up after 100 ms with
                // TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("k", TimeSpan.FromMilliseconds(100), None));
                // Setting a, setting b and then deleting a leaves only b = "2" in the cached
                // properties once the lock is released.
                await l.UpdateTimelinePropertiesAsync(new TimelinePropertyUpdates().Set("a", "1").Set("b", "2").Delete("a"), None);
            }
            Assert.Equal("2", cache.Timelines.Single().Properties["b"].Value);
            Assert.False(cache.Timelines.Single().Properties.ContainsKey("a"));
            // Disposal released the earlier lock, so this 100 ms request succeeds.
            using (await locks.LockTimelineForUpdateAsync("k", TimeSpan.FromMilliseconds(100), None))
                await service.DeleteTimelineAsync("k", "test", None);

            // Deleting removes the timeline from both the cache and the service, and locking it
            // afterwards fails with TimelineNotFoundException.
            Assert.Empty(cache.Timelines);
            Assert.Null(await service.GetTimelineAsync("k", None));
            await Assert.ThrowsAsync<TimelineNotFoundException>(() => locks.LockAndGetTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), None));
        }
    }
}
