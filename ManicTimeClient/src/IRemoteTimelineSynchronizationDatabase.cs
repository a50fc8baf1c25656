/*
 * Server side of timeline synchronization. Beyond the shared queries, it reads a server state by
 * schema name, creates a master timeline with an overwrite option, adds public changes together
 * with a lock key, and unlocks by key.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface IRemoteTimelineSynchronizationDatabase
		: ITimelineSynchronizationDatabase
	{
	    Task<TimelineSynchronizationState> GetServerTimelineStateAsync(
            string schemaName,
            CancellationToken cancellationToken);

	    Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
            string timelineKey, 
            string name,
            ChangeLogSchemaType schemaType,
            bool overwriteIfExists,
            CancellationToken cancellationToken);

	    Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ChangeLogSchemaType schemaType,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken);

	    /// <summary>
	    /// Takes a lock key string, as AddPublicChangesAsync does through publicChangeLogLockKey.
	    /// </summary>
	    Task UnlockPublicIfLockedAsync(
            string timelineKey,
            string lockKey,
            CancellationToken cancellationToken);
	}
}
