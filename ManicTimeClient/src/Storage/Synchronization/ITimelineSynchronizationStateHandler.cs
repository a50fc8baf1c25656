/*
 * Handles synchronization state for a pair of local and remote databases. InitializeStatesAsync
 * builds the states from both, and HandleSynchronizationExceptionAsync takes those states, the
 * same pair and a thrown exception, then answers with a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Storage.Synchronization
{
    public interface ITimelineSynchronizationStateHandler
    {
        Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local, 
            IRemoteTimelineSynchronizationDatabase remote,
            CancellationToken cancellationToken);

        Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken);
    }
}
