/*
 * Picks a maximum change id from a batch of changes, with an out flag saying whether to stop.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client.Synchronization
{
    public interface ITimelineSynchronizerMaxChangeIdFilterProvider
    {
        RandomSequence GetMaxChangeId(
            Shared.Storage.Timelines.ChangeLogs.Change[] changes,
            out bool stop);
    }
}
