/*
 * Local side of timeline synchronization. On top of the shared state and change queries, it adds
 * calls that create a replica, delete a timeline with a reason, hand out private changes and store
 * public changes.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);

        Task DeleteTimelineAsync(
            string timelineKey,
            string reason,
            CancellationToken cancellationToken);

        Task<Change[]> PrepareAndGetPrivateChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the remote AddPublicChangesAsync, this overload takes the last master change
        /// sequence instead of a schema type and a lock key.
        /// </summary>
        Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);
    }
}
