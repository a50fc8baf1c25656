/*
 * Runs a timeline synchronization with retries. The state handler first builds the states, and
 * every attempt then reuses them. DoSynchronizeAsync is called with the same arguments until it
 * completes or the handler declines the exception it raised. One helper releases a remote public
 * lock and logs any failure instead of propagating it. The other compares a garbage-collected
 * change id with a target's last change id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public partial class TimelineSynchronizationService
    {
        public async Task SynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            ITimelineSynchronizationStateHandler stateHandler,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            CancellationToken cancellationToken)
        {
            var states = await stateHandler.InitializeStatesAsync(
                local,
                remote,
                cancellationToken).ConfigureAwait(false);
            
            // A null result from the handler ends the call quietly, with nothing synchronized and
            // no exception.
            if (states == null)
            {
                return;
            }

            // There is no attempt limit here, so retries continue for as long as the handler
            // returns true.
            while (true)
            {
                try
                {
                    await DoSynchronizeAsync(
                        remote,
                        local,
                        states,
                        maxBatchSize,
                        enableRemoteLocking,
                        maxChangeIdFilterProvider,
                        cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (Exception exception)
                {
                    if (!await stateHandler.HandleSynchronizationExceptionAsync(
                            exception,
                            local,
                            remote,
                            states,
                            cancellationToken).ConfigureAwait(false))
                    {
                        throw exception;
                    }
                }
            }
        }

        private async Task UnlockIfLockedAsync(
            IRemoteTimelineSynchronizationDatabase service,
            string timelineKey,
            string lockKey,
            CancellationToken cancellationToken)
        {
            try
            {
                // Without a lock key there is no lock to release, so the remote call is skipped.
                if (lockKey == null)
                {
                    return;
                }

                await service.UnlockPublicIfLockedAsync(timelineKey, lockKey, cancellationToken);
            }
            catch (Exception x)
            {
                // Any unlock failure, cancellation included, is logged and not rethrown.
                ApplicationLog.WriteError(x);
            }
        }

        private bool IsGarbageCollectedChangeIdValid(
            RandomSequence targetLastChangeId,
            RandomSequence sourceLastLocalGarbageCollectedChangeId)
        {
            // Passes when either id is null, when the two are equal, or when the garbage-collected
            // sequence is below the target's. For example, with a target of 10, a collected value
            // of 7 passes and 12 fails.
            return targetLastChangeId == null
                || sourceLastLocalGarbageCollectedChangeId == null
                || Equals(sourceLastLocalGarbageCollectedChangeId, targetLastChangeId)
                || sourceLastLocalGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
