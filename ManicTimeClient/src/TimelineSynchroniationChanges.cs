/*
 * Holds one timeline synchronization state together with an array of changes. The constructor
 * stores both exactly as given, with no checks or copying.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public class TimelineSynchroniationChanges
    {
        public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
        {
            TimelineSynchronizationState = timelineSynchronizationState;
            Changes = changes;
        }

        public TimelineSynchronizationState TimelineSynchronizationState { get; }
        public Change[] Changes { get; }
    }
}
