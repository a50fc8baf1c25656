/*
 * Finds the timeline belonging to this device's environment and pairs its local and remote
 * synchronization states. If the remote side has no state yet, a remote timeline master is created
 * from the local state. It returns null when no matching timeline exists or the local database has
 * no state for it. When an exception occurs during synchronization, it reports true only for
 * RemoteTimelineNotFoundException.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Storage.Synchronization
{
    public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly SettingsServerTimeline _settingsServerTimeline;

        public DeviceTimelineSynchronizationStateHandler(
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            SettingsServerTimeline settingsServerTimeline)
        {
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _settingsServerTimeline = settingsServerTimeline;
        }

        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
        {
            // The first cached timeline that matches the device environment id and is included for
            // the Device home under the server timeline settings is chosen; any later matches are
            // ignored.
            var deviceEnvironmentId = _deviceInfoReader.GetDeviceInfo().EnvironmentId;
            var timeline = _timelineCache.Timelines.FirstOrDefault(t =>
                t.EnvironmentId == deviceEnvironmentId &&
                t.IsIncludedByServerTimeline(TimelineHome.Device, _settingsServerTimeline));
            if (timeline == null)
                return null;

            var localState = await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);

            // Without a local state there is nothing to pair, so the remote side is not queried or
            // created.
            if (localState == null)
                return null;

            var remoteState = await remote.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);

            if (remoteState == null)
            {
                // The remote master reuses the local timeline's key, name and schema type, so both
                // sides share one key.
                remoteState = await remote.CreateTimelineMasterAsync(
                    localState.TimelineKey,
                    localState.TimelineName,
                    localState.SchemaType,
                    false,
                    cancellationToken).ConfigureAwait(false);
            }

            return new TimelineSynchronizationStates(
                local: localState,
                remote: remoteState);
        }

        public Task<bool> HandleSynchronizationExceptionAsync(System.Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states, CancellationToken cancellationToken)
        {
            // The result is true for RemoteTimelineNotFoundException and false for every other
            // exception type; no other work is done.
            return Task.FromResult(exception is RemoteTimelineNotFoundException);
        }
    }
}
