using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Makes the remote database and the state handler for a server timeline setting.
    /// </summary>
    public class TimelineSynchronizationFactory
    {
        private readonly Func<string, IServerHttpCredentials, System.Collections.Generic.KeyValuePair<string, string>[], IRemoteTimelineSynchronizationDatabase> _createRemoteDatabase;
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineSynchronizationFactory(
            Func<string, IServerHttpCredentials, System.Collections.Generic.KeyValuePair<string, string>[], IRemoteTimelineSynchronizationDatabase> createRemoteDatabase,
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader)
        {
            _createRemoteDatabase = createRemoteDatabase;
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
        }

        public IRemoteTimelineSynchronizationDatabase CreateRemoteDatabase(SettingsServerTimeline settingsServerTimeline)
        {
            // Always without credentials and extra headers, whatever the setting holds.
            return _createRemoteDatabase(settingsServerTimeline.ServerUrl, NoCredentials.Value, null);
        }

        public ITimelineSynchronizationStateHandler CreateStateHandler(SettingsServerTimeline settingsServerTimeline)
        {
            // Only a Server home gets the server handler; every other home gets the device
            // handler.
            return settingsServerTimeline.Home == TimelineHome.Server
                ? (ITimelineSynchronizationStateHandler)new ServerTimelineSynchronizationStateHandler(_timelineCache, _deviceInfoReader, settingsServerTimeline)
                : new DeviceTimelineSynchronizationStateHandler(_timelineCache, _deviceInfoReader, settingsServerTimeline);
        }
    }

    /// <summary>
    /// Synchronizes every server timeline of the settings at start and then once a minute,
    /// publishing a TimelineSynchronizationStatusChanged before and after each.
    /// </summary>
    public class TimelineSynchronizationController
    {
        private const int MaxBatchSize = 100;
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineSynchronizationFactory _factory;
        private readonly TimelineSynchronizationService _synchronizationService;
        private readonly ILocalTimelineSynchronizationDatabase _local;
        private readonly IEventPublisher _eventPublisher;
        private readonly AsyncLock _runLock = new AsyncLock();
        private CancellationTokenSource _cancellationTokenSource;
        private Timer _timer;

        public TimelineSynchronizationController(
            GlobalAppSettings appSettings,
            TimelineSynchronizationFactory factory,
            TimelineSynchronizationService synchronizationService,
            ILocalTimelineSynchronizationDatabase local,
            IEventPublisher eventPublisher)
        {
            _appSettings = appSettings;
            _factory = factory;
            _synchronizationService = synchronizationService;
            _local = local;
            _eventPublisher = eventPublisher;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            // The first run starts at once, then once a minute. The returned task is dropped, and
            // errors are caught per timeline. A tick that comes while a run is going waits on the
            // lock, so runs never overlap.
            _timer = new Timer(_ => SynchronizeAllAsync(token), null, TimeSpan.Zero, Interval);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the timer and waits for a running synchronization to end.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The timer is disposed first so no new tick starts, then the token is cancelled.
            // Taking and releasing the lock waits out a running pass. A tick that was already
            // waiting sees the cancellation and returns.
            _timer?.Dispose();
            _cancellationTokenSource?.Cancel();
            using (await _runLock.AquireLockAsync().ConfigureAwait(false))
            {
            }
        }

        private async Task SynchronizeAllAsync(CancellationToken cancellationToken)
        {
            using (await _runLock.AquireLockAsync().ConfigureAwait(false))
            {
                // Settings are read on each pass, so added or removed timelines take effect on the
                // next minute.
                foreach (var settingsServerTimeline in _appSettings.Current.SettingsServerTimelines)
                {
                    // Checked between timelines; the timeline in progress gets the token itself.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    _eventPublisher.Publish(new TimelineSynchronizationStatusChanged(settingsServerTimeline, TimelineStatusChangeType.Started, null));
                    try
                    {
                        await _synchronizationService.SynchronizeAsync(
                            _factory.CreateRemoteDatabase(settingsServerTimeline),
                            _local,
                            _factory.CreateStateHandler(settingsServerTimeline),
                            MaxBatchSize,
                            false,
                            null,
                            cancellationToken).ConfigureAwait(false);
                        _eventPublisher.Publish(new TimelineSynchronizationStatusChanged(settingsServerTimeline, TimelineStatusChangeType.Completed, null));
                    }
                    catch (Exception ex)
                    {
                        _eventPublisher.Publish(new TimelineSynchronizationStatusChanged(settingsServerTimeline, TimelineStatusChangeType.ErrorOccured, ex));
                    }
                }
            }
        }
    }
}
