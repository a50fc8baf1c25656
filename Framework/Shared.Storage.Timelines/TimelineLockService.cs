using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The update lock of one timeline, held until disposed.
    /// </summary>
    public class TimelineLock : IDisposable
    {
        private SemaphoreSlim _semaphore;

        internal TimelineLock(string timelineKey, SemaphoreSlim semaphore)
        {
            TimelineKey = timelineKey;
            _semaphore = semaphore;
        }

        public string TimelineKey { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }

    /// <summary>
    /// A held lock with the timeline as it was when locked, and the writes that need the lock.
    /// </summary>
    public class SingleTimelineLock : TimelineLock
    {
        private readonly TimelineService _timelineService;

        internal SingleTimelineLock(string timelineKey, SemaphoreSlim semaphore, Timeline timeline, TimelineService timelineService)
            : base(timelineKey, semaphore)
        {
            Timeline = timeline;
            _timelineService = timelineService;
        }

        public Timeline Timeline { get; }

        public Task<Timeline> UpdateTimelinePropertiesAsync(TimelinePropertyUpdates updates, CancellationToken cancellationToken)
        {
            return _timelineService.UpdateTimelinePropertiesAsync(TimelineKey, updates, cancellationToken);
        }

        /// <summary>
        /// Appends the changes to the public log if it still ends at expectedLastChangeId, else
        /// DBConcurrencyException; private changes with the same ids are dropped.
        /// </summary>
        public Task<Timeline> AddPrivateChangesAsync(RandomSequence expectedLastChangeId, Change[] changes, CancellationToken cancellationToken)
        {
            return _timelineService.AddChangesAsync(TimelineKey, expectedLastChangeId, changes, cancellationToken);
        }

        /// <summary>
        /// Renumbers the first maxChangeCount private changes to follow expectedLastChangeId; false
        /// when the public log ends elsewhere or they follow it already.
        /// </summary>
        public Task<bool> TryNormalizePrivateChangesAsync(RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return _timelineService.TryNormalizePrivateChangesAsync(TimelineKey, expectedLastChangeId, maxChangeCount, cancellationToken);
        }
    }

    /// <summary>
    /// One lock per timeline key; a timeout that passes while waiting gives TimeoutException.
    /// </summary>
    public class TimelineLockService
    {
        private readonly TimelineService _timelineService;
        private readonly Dictionary<string, SemaphoreSlim> _locks = new Dictionary<string, SemaphoreSlim>();

        public TimelineLockService(TimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return new TimelineLock(timelineKey, await LockAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Locks the timeline and reads it; TimelineNotFoundException when it does not exist.
        /// </summary>
        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var semaphore = await LockAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                    ?? throw new TimelineNotFoundException(timelineKey);
                return new SingleTimelineLock(timelineKey, semaphore, timeline, _timelineService);
            }
            catch
            {
                semaphore.Release();
                throw;
            }
        }

        public async Task<TimelineLock> AquireLockAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return new TimelineLock(timelineKey, await LockAsync(timelineKey, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false));
        }

        private async Task<SemaphoreSlim> LockAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (_locks)
            {
                if (!_locks.TryGetValue(timelineKey, out semaphore))
                    _locks.Add(timelineKey, semaphore = new SemaphoreSlim(1, 1));
            }
            if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException(string.Format("Timeline {0} stayed locked for {1}.", timelineKey, timeout));
            return semaphore;
        }
    }
}
