/*
 * Stores timelines and their change logs in the Timeline and TimelineChange tables, and keeps an
 * in-memory map of all timelines in step with its own writes. A timeline row carries an IsMaster
 * flag; each change row belongs to the public or the private log, and its row Id gives its order
 * within that log. Reads run a delegate on a plain connection through ReadAsync. Writes run a
 * delegate in a transaction through WriteAsync, which commits only when the delegate reports a
 * change, then rereads the timeline and refreshes the map. Checks against the last public change
 * id let callers notice that someone else appended in between.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        /// <summary>
        /// Null when no timeline has the key.
        /// </summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        /// <summary>
        /// Up to maxChangeCount public changes after afterChangeId (from the start for null);
        /// DBConcurrencyException when the log does not hold afterChangeId.
        /// </summary>
        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

        Task<ChangeLogSchema[]> GetChangeLogSchemasAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Creates a replica: a timeline with an empty private change log.
        /// </summary>
        Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);

        /// <summary>
        /// Up to maxChangeCount private changes; DBConcurrencyException when the public log no
        /// longer ends at expectedLastChangeId.
        /// </summary>
        Task<Change[]> GetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);

        /// <summary>
        /// Turns a replica into a master: its private changes follow the public log, and the
        /// private log is dropped.
        /// </summary>
        Task CreateTimelineMasterAsync(TimelineLock timelineLock);

        /// <summary>
        /// Turns a master into a replica with an empty private log.
        /// </summary>
        Task CreateTimelineReplicaAsync(string timelineKey, bool throwIfReplica);
    }

    /// <summary>
    /// Timelines and their change logs in the Timeline and TimelineChange tables; also the cache of
    /// all timelines, loaded at first use and updated by every write.
    /// </summary>
    public class TimelineService : ITimelineService, ITimelineCache
    {
        /// <summary>
        /// Used both to write and to read the OldValues and NewValues columns, so both directions
        /// share one JSON shape.
        /// </summary>
        private static readonly JsonConverter ValuesConverter = new EntityValuesConverter();
        private readonly ISqlDatabase _database;
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Null until Timelines is first read; WriteAsync updates it only once loaded, so earlier
        /// writes only reach the database.
        /// </summary>
        private Dictionary<string, Timeline> _cache;

        public TimelineService(ISqlDatabase database)
        {
            _database = database;
        }

        public IEnumerable<Timeline> Timelines
        {
            get
            {
                lock (_cacheLock)
                {
                    // Loads the map by running the async read on the thread pool and waiting for
                    // it while holding _cacheLock; the empty condition selects every timeline.
                    if (_cache == null)
                        _cache = Task.Run(() => ReadAsync(q => ReadTimelines(q, ""), CancellationToken.None)).GetAwaiter().GetResult()
                            .ToDictionary(t => t.TimelineKey);
                    // Returns a copy, so callers can enumerate it while later writes change the
                    // map.
                    return _cache.Values.ToArray();
                }
            }
        }

        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return ReadAsync(q => ReadTimeline(q, timelineKey), cancellationToken);
        }

        public Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return ReadAsync(q =>
            {
                var timeline = ReadTimeline(q, timelineKey) ?? throw new TimelineNotFoundException(timelineKey);
                // Zero makes the read below start at the first row of the public log.
                long afterId = 0;
                // A null id, or the last garbage-collected id, has no row to look up, so both read
                // from the start of what is still stored.
                if (afterChangeId != null && !afterChangeId.Equals(timeline.PublicChangeLog.LastGarbageCollectedChangeId))
                {
                    // Finds the row Id of the given change in the public log; no row means the
                    // caller's position is unknown to this log.
                    afterId = (long?)q.ExecuteScalar("select Id from TimelineChange where TimelineKey = @Key and IsPrivate = 0 and ChangeId = @ChangeId",
                            Key(timelineKey), DbQueryParameter.Create("ChangeId", afterChangeId.Format()))
                        ?? throw new DBConcurrencyException(string.Format("Timeline {0} has no change {1}.", timelineKey, afterChangeId));
                }
                // Returns the changes whose row Id is above afterId; for example, after a change
                // stored in row 17 with maxChangeCount 100, rows 18 and up, at most 100 of them.
                return new TimelineChanges(timeline, ReadChanges(q, timelineKey, false, afterId, maxChangeCount));
            }, cancellationToken);
        }

        public Task<ChangeLogSchema[]> GetChangeLogSchemasAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(ChangeLogSchemas.All);
        }

        public Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken)
        {
            // A null key gets a new GUID string.
            var timelineKey = createTimeline.TimelineKey ?? Guid.NewGuid().ToString();
            return WriteAsync(timelineKey, q =>
            {
                // IsMaster 0 creates a replica; properties are stored as one JSON object mapping
                // each name to its value.
                q.ExecuteNonQuery("insert into Timeline(TimelineKey, Name, EnvironmentId, SchemaId, IsMaster, Properties) values(@Key, @Name, @EnvironmentId, @SchemaId, 0, @Properties)",
                    Key(timelineKey), DbQueryParameter.Create("Name", createTimeline.Name),
                    DbQueryParameter.Create("EnvironmentId", createTimeline.EnvironmentId), DbQueryParameter.Create("SchemaId", createTimeline.SchemaId),
                    DbQueryParameter.Create("Properties", JsonConvert.SerializeObject((createTimeline.Properties ?? new TimelineProperty[0]).ToDictionary(p => p.Name, p => p.Value))));
                // Returning true makes WriteAsync commit and return the timeline reread from the
                // store.
                return true;
            }, cancellationToken);
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
        {
            await WriteAsync(timelineKey, q =>
            {
                // Both tables are cleared in one transaction, so either both deletes are committed
                // or neither.
                q.ExecuteNonQuery("delete from TimelineChange where TimelineKey = @Key", Key(timelineKey));
                q.ExecuteNonQuery("delete from Timeline where TimelineKey = @Key", Key(timelineKey));
                return true;
            }, cancellationToken).ConfigureAwait(false);
            // Traced only after the commit; the reread timeline is null, so WriteAsync has already
            // removed the key from the map.
            Trace.WriteLine(string.Format("Timeline {0} deleted: {1}", timelineKey, reason));
        }

        public Task<Change[]> GetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return ReadAsync(q =>
            {
                EnsureLastChangeId(q, timelineKey, expectedLastChangeId);
                // Offset 0 reads the private log from its first row.
                return ReadChanges(q, timelineKey, true, 0, maxChangeCount);
            }, cancellationToken);
        }

        public Task CreateTimelineMasterAsync(TimelineLock timelineLock)
        {
            // Only the key of the lock is read.
            var timelineKey = timelineLock.TimelineKey;
            return WriteAsync(timelineKey, q =>
            {
                var timeline = ReadTimeline(q, timelineKey) ?? throw new TimelineNotFoundException(timelineKey);
                // A master already: returning false leaves the transaction uncommitted.
                if (timeline.PrivateChangeLog == null)
                    return false;
                // Renumbers every private change to follow the public log's last id, or to start
                // at 1 when the public log is empty; for example, a public log ending at sequence
                // 41 and three private changes give 42, 43 and 44.
                RenumberPrivateChanges(q, timelineKey, timeline.PublicChangeLog.CommitedRange?.To, int.MaxValue);
                // Copies the private rows into the public log in their row order, so the published
                // changes keep the order they had.
                q.ExecuteNonQuery("insert into TimelineChange(TimelineKey, IsPrivate, ChangeId, ChangeType, EntityType, EntityId, OldValues, NewValues, CreatedUtcTime) " +
                                  "select TimelineKey, 0, ChangeId, ChangeType, EntityType, EntityId, OldValues, NewValues, CreatedUtcTime from TimelineChange where TimelineKey = @Key and IsPrivate = 1 order by Id", Key(timelineKey));
                // Removes the private rows once copied, so the timeline reads as a master with no
                // private log.
                q.ExecuteNonQuery("delete from TimelineChange where TimelineKey = @Key and IsPrivate = 1", Key(timelineKey));
                q.ExecuteNonQuery("update Timeline set IsMaster = 1 where TimelineKey = @Key", Key(timelineKey));
                return true;
            }, CancellationToken.None);
        }

        public Task CreateTimelineReplicaAsync(string timelineKey, bool throwIfReplica)
        {
            return WriteAsync(timelineKey, q =>
            {
                var timeline = ReadTimeline(q, timelineKey) ?? throw new TimelineNotFoundException(timelineKey);
                // With throwIfReplica false an existing replica is left as it is and nothing is
                // committed.
                if (timeline.PrivateChangeLog != null)
                    return throwIfReplica ? throw new InvalidOperationException("Timeline is a replica already: " + timelineKey) : false;
                q.ExecuteNonQuery("update Timeline set IsMaster = 0 where TimelineKey = @Key", Key(timelineKey));
                return true;
            }, CancellationToken.None);
        }

        internal Task<Timeline> UpdateTimelinePropertiesAsync(string timelineKey, TimelinePropertyUpdates updates, CancellationToken cancellationToken)
        {
            return WriteAsync(timelineKey, q =>
            {
                var properties = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    (string)q.ExecuteScalar("select Properties from Timeline where TimelineKey = @Key", Key(timelineKey)) ?? throw new TimelineNotFoundException(timelineKey));
                // A null value deletes the name, so Set followed by Delete of the same name leaves
                // it absent; deleting an absent name does nothing.
                foreach (var update in updates.Updates)
                {
                    if (update.Value == null)
                        properties.Remove(update.Name);
                    else
                        properties[update.Name] = update.Value;
                }
                q.ExecuteNonQuery("update Timeline set Properties = @Properties where TimelineKey = @Key",
                    Key(timelineKey), DbQueryParameter.Create("Properties", JsonConvert.SerializeObject(properties)));
                // Always reports a change, so even an empty update commits and refreshes the
                // cached timeline.
                return true;
            }, cancellationToken);
        }

        internal Task<Timeline> AddChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, CancellationToken cancellationToken)
        {
            return WriteAsync(timelineKey, q =>
            {
                // Fails with DBConcurrencyException when another writer has appended to the public
                // log since the caller read it.
                EnsureLastChangeId(q, timelineKey, expectedLastChangeId);
                foreach (var change in changes)
                {
                    InsertChange(q, timelineKey, change, false);
                    // Once a change is public, its private copy with the same ChangeId, if there
                    // is one, is deleted so it is not kept in both logs.
                    q.ExecuteNonQuery("delete from TimelineChange where TimelineKey = @Key and IsPrivate = 1 and ChangeId = @ChangeId",
                        Key(timelineKey), DbQueryParameter.Create("ChangeId", change.ChangeId.Format()));
                }
                return true;
            }, cancellationToken);
        }

        internal async Task<bool> TryNormalizePrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            // Captured by the delegate so the result survives WriteAsync, which itself returns the
            // timeline.
            var normalized = false;
            await WriteAsync(timelineKey, q =>
            {
                // A public log that ends elsewhere leaves normalized false: nothing is committed
                // and, unlike EnsureLastChangeId, nothing is thrown.
                if (Equals(LastChangeId(q, timelineKey), expectedLastChangeId))
                    normalized = RenumberPrivateChanges(q, timelineKey, expectedLastChangeId, maxChangeCount);
                return normalized;
            }, cancellationToken).ConfigureAwait(false);
            return normalized;
        }

        /// <summary>
        /// Gives the first maxChangeCount private changes the sequence numbers that follow
        /// lastChangeId, unless they have them already.
        /// </summary>
        private static bool RenumberPrivateChanges(IDatabaseQueryable q, string timelineKey, RandomSequence lastChangeId, int maxChangeCount)
        {
            // A null last id, as for an empty public log, makes numbering start at 1.
            var first = (lastChangeId?.Sequence ?? 0) + 1;
            // Private rows in row order, at most maxChangeCount of them; CreateTimelineMasterAsync
            // passes int.MaxValue to take them all.
            var rows = q.ExecuteReader("select Id, ChangeId from TimelineChange where TimelineKey = @Key and IsPrivate = 1 order by Id limit @Max",
                r => Tuple.Create(r.GetInt64(0), RandomSequence.Parse(r.GetString(1))), Key(timelineKey), DbQueryParameter.Create("Max", maxChangeCount));
            // Compares each row with its target number; for example, with first 42, rows at 5, 6,
            // 7 fail at once and are renumbered, while rows at 42, 43, 44 return false. All over
            // an empty list is true, so no private changes means false.
            if (rows.Select((row, index) => row.Item2.Sequence == first + index).All(follows => follows))
                return false;
            for (var index = 0; index < rows.Count; index++)
            {
                // Only ChangeId changes; each row keeps its Id, so the order of the private log
                // stays the same.
                q.ExecuteNonQuery("update TimelineChange set ChangeId = @ChangeId where Id = @Id",
                    DbQueryParameter.Create("ChangeId", RandomSequence.Create(first + index).Format()), DbQueryParameter.Create("Id", rows[index].Item1));
            }
            return true;
        }

        private static void EnsureLastChangeId(IDatabaseQueryable q, string timelineKey, RandomSequence expectedLastChangeId)
        {
            // Equals on two objects treats two nulls as equal, so a null expectation passes only
            // when the public log is empty.
            if (!Equals(LastChangeId(q, timelineKey), expectedLastChangeId))
                throw new DBConcurrencyException(string.Format("Timeline {0} does not end at change {1}.", timelineKey, expectedLastChangeId));
        }

        private async Task<T> ReadAsync<T>(Func<IDatabaseQueryable, T> read, CancellationToken cancellationToken)
        {
            // The connection is disposed after the delegate returns, so the delegate must finish
            // reading everything it returns before then.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return read(connection);
        }

        /// <summary>
        /// Runs the write in a transaction; when it reports a change, commits, rereads the timeline
        /// and updates the cache.
        /// </summary>
        private async Task<Timeline> WriteAsync(string timelineKey, Func<IDatabaseQueryable, bool> write, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The delegate's result decides whether anything is committed.
                var changed = write(transaction);
                // Reread inside the transaction, so the returned value already includes this
                // write.
                var timeline = ReadTimeline(transaction, timelineKey);
                // Without a change the transaction is disposed without Commit and the map is left
                // alone.
                if (!changed)
                    return timeline;
                transaction.Commit();
                lock (_cacheLock)
                {
                    // A null reread means the row is gone, as after a delete, so the key is
                    // dropped; otherwise the fresh value replaces or adds the entry.
                    if (_cache != null && timeline == null)
                        _cache.Remove(timelineKey);
                    else if (_cache != null)
                        _cache[timelineKey] = timeline;
                }
                return timeline;
            }
        }

        private static DbQueryParameter Key(string timelineKey) => DbQueryParameter.Create("Key", timelineKey);

        /// <summary>
        /// Used for nullable columns; columns that are never null are read directly.
        /// </summary>
        private static string GetString(IDataRecord record, int index) => record.IsDBNull(index) ? null : record.GetString(index);

        private static Timeline ReadTimeline(IDatabaseQueryable q, string timelineKey)
        {
            // Null when no timeline has the key.
            return ReadTimelines(q, " where TimelineKey = @Key", Key(timelineKey)).SingleOrDefault();
        }

        /// <summary>
        /// The condition is appended right after the table name, so it must be empty or begin with
        /// a space.
        /// </summary>
        private static List<Timeline> ReadTimelines(IDatabaseQueryable q, string condition, params DbQueryParameter[] parameters)
        {
            var rows = q.ExecuteReader("select TimelineKey, Name, EnvironmentId, SchemaId, IsMaster, LastGarbageCollectedChangeId, Properties from Timeline" + condition,
                r => new { Key = r.GetString(0), Name = GetString(r, 1), EnvironmentId = GetString(r, 2), SchemaId = r.GetInt32(3), IsMaster = r.GetInt32(4) != 0, GarbageCollected = GetString(r, 5), Properties = r.GetString(6) },
                parameters);
            // IsMaster gives a null private log; a replica's private log never has a
            // garbage-collected id. The properties JSON becomes a dictionary keyed by name.
            return rows.Select(t => new Timeline(t.Key, t.Name, t.EnvironmentId, ChangeLogSchemas.Get(t.SchemaId),
                    new ChangeLog(ReadRange(q, t.Key, false), RandomSequence.Parse(t.GarbageCollected)),
                    t.IsMaster ? null : new ChangeLog(ReadRange(q, t.Key, true), null),
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(t.Properties).ToDictionary(p => p.Key, p => new TimelineProperty(p.Key, p.Value))))
                .ToList();
        }

        private static ChangeRange ReadRange(IDatabaseQueryable q, string timelineKey, bool isPrivate)
        {
            // The log's last row is looked up first; an empty log gives a null range and skips the
            // second query.
            var to = LastChangeId(q, timelineKey, isPrivate);
            // The lowest row Id gives the first change still stored in the log.
            return to == null ? null : new ChangeRange(RandomSequence.Parse((string)q.ExecuteScalar(
                "select ChangeId from TimelineChange where TimelineKey = @Key and IsPrivate = @IsPrivate order by Id limit 1",
                Key(timelineKey), DbQueryParameter.Create("IsPrivate", isPrivate ? 1 : 0))), to);
        }

        private static RandomSequence LastChangeId(IDatabaseQueryable q, string timelineKey, bool isPrivate = false)
        {
            // The row with the highest Id is the end of the log; the default reads the public log.
            return RandomSequence.Parse((string)q.ExecuteScalar(
                "select ChangeId from TimelineChange where TimelineKey = @Key and IsPrivate = @IsPrivate order by Id desc limit 1",
                Key(timelineKey), DbQueryParameter.Create("IsPrivate", isPrivate ? 1 : 0)));
        }

        private static Change[] ReadChanges(IDatabaseQueryable q, string timelineKey, bool isPrivate, long afterId, int maxChangeCount)
        {
            // Paging works by passing the row Id of the last change already seen. CreatedUtcTime
            // is parsed with RoundtripKind to match the "o" text that InsertChange writes.
            return q.ExecuteReader("select ChangeId, ChangeType, EntityType, EntityId, OldValues, NewValues, CreatedUtcTime from TimelineChange " +
                                   "where TimelineKey = @Key and IsPrivate = @IsPrivate and Id > @After order by Id limit @Max",
                    r => new Change(RandomSequence.Parse(r.GetString(0)), (ChangeType)Enum.Parse(typeof(ChangeType), r.GetString(1)), GetString(r, 2), r.GetInt32(3),
                        ReadValues(GetString(r, 4)), ReadValues(GetString(r, 5)), isPrivate,
                        DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)),
                    Key(timelineKey), DbQueryParameter.Create("IsPrivate", isPrivate ? 1 : 0),
                    DbQueryParameter.Create("After", afterId), DbQueryParameter.Create("Max", maxChangeCount))
                .ToArray();
        }

        private static void InsertChange(IDatabaseQueryable q, string timelineKey, Change change, bool isPrivate)
        {
            // The Id column is not given, so the database assigns it.
            q.ExecuteNonQuery("insert into TimelineChange(TimelineKey, IsPrivate, ChangeId, ChangeType, EntityType, EntityId, OldValues, NewValues, CreatedUtcTime) " +
                              "values(@Key, @IsPrivate, @ChangeId, @ChangeType, @EntityType, @EntityId, @OldValues, @NewValues, @CreatedUtcTime)",
                Key(timelineKey), DbQueryParameter.Create("IsPrivate", isPrivate ? 1 : 0),
                DbQueryParameter.Create("ChangeId", change.ChangeId.Format()), DbQueryParameter.Create("ChangeType", change.ChangeType.ToString()),
                DbQueryParameter.Create("EntityType", change.EntityType), DbQueryParameter.Create("EntityId", change.EntityId),
                DbQueryParameter.Create("OldValues", WriteValues(change.OldValues)), DbQueryParameter.Create("NewValues", WriteValues(change.NewValues)),
                DbQueryParameter.Create("CreatedUtcTime", change.CreatedUtcTime.ToString("o", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Null values stay SQL null, and ReadValues turns a null column back into null.
        /// </summary>
        private static string WriteValues(EntityValues values) => values == null ? null : JsonConvert.SerializeObject(values, ValuesConverter);

        private static EntityValues ReadValues(string json) => json == null ? null : JsonConvert.DeserializeObject<EntityValues>(json, ValuesConverter);
    }

    /// <summary>
    /// The environments that timelines belong to, as stored in the TimelineEnvironment table.
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly ISqlDatabase _database;

        public TimelineEnvironmentDatabase(ISqlDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Null when the environment is not stored.
        /// </summary>
        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // DeviceName may be null; more than one row with the id makes SingleOrDefault
                // throw.
                return connection.ExecuteReader("select EnvironmentId, DeviceName from TimelineEnvironment where EnvironmentId = @Id",
                        r => new TimelineEnvironment(new SystemEnvironment { EnvironmentId = r.GetString(0), DeviceName = r.IsDBNull(1) ? null : r.GetString(1) }),
                        DbQueryParameter.Create("Id", environmentId))
                    .SingleOrDefault();
            }
        }
    }
}
