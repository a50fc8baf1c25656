/*
 * Moves this device's own timelines between master and replica according to the server timeline
 * settings. A service runs the move every minute and on every settings update. A cached own
 * timeline with a private change log that no setting includes for the device home is turned into a
 * master. An own timeline without one that some setting includes is turned into a replica. An
 * async lock keeps concurrent checks from overlapping, and the service counts running checks so
 * that stopping can wait for them to finish.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ManicTime.Client.Storage.Synchronization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Services;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization
{
    public class TimelineMasterAndReplicaChanger
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineCache _timelineCache;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Shared by all calls to this instance, so a timer tick and a settings update never run a
        /// check at the same time.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();

        public TimelineMasterAndReplicaChanger(
            GlobalAppSettings appSettings,
            ITimelineCache timelineCache,
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            IDeviceInfoReader deviceInfoReader)
        {
            _appSettings = appSettings;
            _timelineCache = timelineCache;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task CheckTimelinesAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.AquireLockAsync().ConfigureAwait(false))
            {
                var deviceEnvironmentId = _deviceInfoReader.GetDeviceInfo().EnvironmentId;
                // The settings are read once per call, so one check sees a single snapshot.
                var serverTimelines = _appSettings.Current.SettingsServerTimelines;

                // At most one timeline is changed each way per call; later checks deal with the rest.
                var changeToMasterTimeline = _timelineCache.Timelines
                    .FirstOrDefault(t => ShouldChangeToMaster(t, deviceEnvironmentId, serverTimelines));

                // The replica candidate is looked for whether or not a master change is due.
                var changeToReplicaTimeline = _timelineCache.Timelines
                    .FirstOrDefault(t => ShouldChangeToReplica(t, deviceEnvironmentId, serverTimelines));

                if (changeToMasterTimeline != null)
                {
                    // The master conversion runs while holding the lock for that timeline's key,
                    // and disposing the result releases the lock once creation completes.
                    using (var lockResult = await _timelineLockService.AquireLockAsync(changeToMasterTimeline.TimelineKey, cancellationToken).ConfigureAwait(false))
                    {
                        await _timelineService.CreateTimelineMasterAsync(lockResult).ConfigureAwait(false);
                    }
                }

                if (changeToReplicaTimeline != null)
                    await _timelineService.CreateTimelineReplicaAsync(changeToReplicaTimeline.TimelineKey, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Example: a timeline of this device that has a private change log, and whose schema no
        /// setting includes with the device home, returns true.
        /// </summary>
        private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId
                && timeline.PrivateChangeLog != null
                && !serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }

        /// <summary>
        /// This is the mirror of ShouldChangeToMaster: a timeline of this device with no private
        /// change log that some setting includes returns true.
        /// </summary>
        private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
        {
            return timeline.EnvironmentId == deviceEnvironmentId
                && timeline.PrivateChangeLog == null
                && serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
        }
    }

    public class TimelineMasterAndReplicaChangeService : IService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineMasterAndReplicaChanger _changer;
        /// <summary>
        /// Raises Elapsed on a thread pool thread once a minute, repeating until it is stopped.
        /// </summary>
        private readonly System.Timers.Timer _checkTimer;
        private IDisposable _settingsSubscription;
        /// <summary>
        /// Counts the checks now running; it is changed with Interlocked and polled by StopAsync.
        /// </summary>
        private int _checkCount;
        /// <summary>
        /// Passed to every check and cancelled in StopAsync, so running checks see the stop.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


        public TimelineMasterAndReplicaChangeService(
            GlobalAppSettings appSettings,
            TimelineMasterAndReplicaChanger changer)
        {
            _appSettings = appSettings;
            _changer = changer;
            _checkTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _checkTimer.Elapsed += (sender, args) => CheckTimelines();
        }

        public Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // ObserveOn moves each check off the thread that publishes the settings update.
            _settingsSubscription = _appSettings.ObserveUpdates()
                .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe(_ => CheckTimelines());
            // The first timer check comes one minute after start; a settings update can trigger
            // one earlier.
            _checkTimer.Start();

            return Task.FromResult(ServiceStartResult.Successfull);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _checkTimer.Stop();
            _settingsSubscription?.Dispose();
            _cancellationTokenSource.Cancel();

            // Polls every 100 ms until no check is running; if the stop token is cancelled,
            // Task.Delay throws and the wait ends early.
            while (_checkCount > 0)
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// async void because it is called from event handlers, so an exception thrown by the check
        /// is caught and logged here.
        /// </summary>
        private async void CheckTimelines()
        {
            try
            {
                Interlocked.Increment(ref _checkCount);

                await _changer.CheckTimelinesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Runs in finally, so every increment is matched even when the check throws.
                Interlocked.Decrement(ref _checkCount);
            }
        }
    }
}
