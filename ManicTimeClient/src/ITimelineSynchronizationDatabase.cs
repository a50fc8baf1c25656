/*
 * Common contract of the local and remote synchronization stores: read a timeline's state and
 * fetch public changes after a change id, capped by maxChangeCount.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface ITimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> GetTimelineStateAsync(
            string timelineKey,
            CancellationToken cancellationToken);

        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);
    }
}
