using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public partial class TimelineSynchronizationService
    {
        /// <summary>
        /// One synchronization pass. A local master is copied to the remote. A local replica first
        /// takes the remote's new changes, then publishes its private changes to the remote and
        /// takes them back as public ones, until none are left.
        /// </summary>
        private async Task DoSynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            TimelineSynchronizationStates states,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            CancellationToken cancellationToken)
        {
            var localState = await local.GetTimelineStateAsync(states.Local.TimelineKey, cancellationToken).ConfigureAwait(false);
            var remoteState = await remote.GetTimelineStateAsync(states.Remote.TimelineKey, cancellationToken).ConfigureAwait(false);
            // If either side has no state, the pass does nothing and reports no error.
            if (localState == null || remoteState == null)
                return;

            // A new key for each pass, and only when locking is enabled.
            var lockKey = enableRemoteLocking ? Guid.NewGuid().ToString("N") : null;
            try
            {
                if (localState.IsMaster)
                {
                    // For a master the remote is the target: the expected id is the remote's last
                    // public change, and only public changes are copied.
                    await CopyChangesAsync(local, localState, remoteState, (expected, changes, source) =>
                            remote.AddPublicChangesAsync(remoteState.TimelineKey, remoteState.SchemaType, expected, changes, lockKey, cancellationToken),
                        maxBatchSize, maxChangeIdFilterProvider, cancellationToken).ConfigureAwait(false);
                    return;
                }

                Func<RandomSequence, Change[], TimelineSynchronizationState, Task<TimelineSynchronizationState>> addToLocal = (expected, changes, source) =>
                    local.AddPublicChangesAsync(localState.TimelineKey, expected, changes, source.LastPublicChangeId?.Sequence, cancellationToken);
                localState = await CopyChangesAsync(remote, remoteState, localState, addToLocal, maxBatchSize, maxChangeIdFilterProvider, cancellationToken).ConfigureAwait(false);

                // Ends when no private changes remain, or when preparing returns none.
                while (localState.PrivateChangesExist)
                {
                    var privateChanges = await local.PrepareAndGetPrivateChangesAsync(localState.TimelineKey, localState.LastPublicChangeId, maxBatchSize, cancellationToken).ConfigureAwait(false);
                    if (privateChanges.Length == 0)
                        break;
                    // Sent with the local last public id as the expected last id. The copy after
                    // it brings them back as public changes and refreshes localState for the loop
                    // test.
                    remoteState = await remote.AddPublicChangesAsync(remoteState.TimelineKey, remoteState.SchemaType, localState.LastPublicChangeId,
                        privateChanges, lockKey, cancellationToken).ConfigureAwait(false);
                    localState = await CopyChangesAsync(remote, remoteState, localState, addToLocal, maxBatchSize, maxChangeIdFilterProvider, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Also runs after the master branch returns. remoteState is not null here because
                // of the check at the start.
                await UnlockIfLockedAsync(remote, remoteState.TimelineKey, lockKey, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the source's public changes after the target's last one, in batches of
        /// maxBatchSize, each cut at the filter's id when a filter is given. Returns the target's
        /// state after the last batch.
        /// </summary>
        private async Task<TimelineSynchronizationState> CopyChangesAsync(
            ITimelineSynchronizationDatabase source,
            TimelineSynchronizationState sourceState,
            TimelineSynchronizationState targetState,
            Func<RandomSequence, Change[], TimelineSynchronizationState, Task<TimelineSynchronizationState>> addChangesAsync,
            int maxBatchSize,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            CancellationToken cancellationToken)
        {
            while (true)
            {
                // Checked before every batch against the source state of the latest batch. It
                // fails when changes the target still needs were already removed from the source.
                if (!IsGarbageCollectedChangeIdValid(targetState.LastPublicChangeId, sourceState.LastGarbageCollectedChangeId))
                {
                    throw new TimelineSynchronizationException(string.Format(
                        "Timeline {0}: changes after {1} were removed from the source up to {2}.",
                        sourceState.TimelineKey, targetState.LastPublicChangeId?.Format(), sourceState.LastGarbageCollectedChangeId.Format()));
                }

                var batch = await source.GetNewPublicChangesAsync(sourceState.TimelineKey, targetState.LastPublicChangeId, maxBatchSize, cancellationToken).ConfigureAwait(false);
                if (batch == null)
                    return targetState;
                // The source state comes from each batch, so the next garbage-collection check
                // uses the newest value.
                sourceState = batch.TimelineSynchronizationState;
                var changes = batch.Changes;
                var stop = false;
                if (maxChangeIdFilterProvider != null && changes.Length > 0)
                {
                    var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(changes, out stop);
                    // Keeps only the leading changes up to the max sequence. For example,
                    // sequences 5, 6, 7, 8 with max 6 keep 5 and 6. A null max keeps none, which
                    // ends the copy.
                    changes = changes.TakeWhile(c => maxChangeId != null && c.ChangeId.Sequence <= maxChangeId.Sequence).ToArray();
                }
                if (changes.Length == 0)
                    return targetState;

                targetState = await addChangesAsync(targetState.LastPublicChangeId, changes, sourceState).ConfigureAwait(false);
                // Stops when the filter says so, when the filter cut the batch, or when the batch
                // was short. For example, with maxBatchSize 100, a batch of 100 asks again and a
                // batch of 40 ends the copy.
                if (stop || changes.Length < batch.Changes.Length || batch.Changes.Length < maxBatchSize)
                    return targetState;
            }
        }
    }
}
