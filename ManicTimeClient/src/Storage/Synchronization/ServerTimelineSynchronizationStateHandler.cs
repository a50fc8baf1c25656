/*
 * Builds the local and remote synchronization states for a timeline that belongs to another
 * environment and is selected by one server timeline setting. InitializeStatesAsync finds the
 * schema by the configured name. It then reads the remote state for that schema, or creates one,
 * and finds a cached timeline from a different environment that the setting includes. It makes
 * sure the local replica carries the remote timeline key, deleting a mismatched replica and
 * creating a new one when needed. HandleSynchronizationExceptionAsync reports not-found and
 * synchronization exceptions as handled, deleting the local copy for the latter.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// Class that handles synchronization states for timelines that are server timelines.
    /// While client can be device timeline, synchronized with the server, server timeline
    /// is timeline that belongs to other environment.
    /// </summary>
    public class ServerTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly SettingsServerTimeline _settingsServerTimeline;

        /// <summary>
        /// Constructs server timeline synchronization states handler
        /// </summary>
        public ServerTimelineSynchronizationStateHandler(
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            SettingsServerTimeline settingsServerTimeline)
        {
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _settingsServerTimeline = settingsServerTimeline;
        }

        /// <summary>
        /// <see cref="ITimelineSynchronizationStateHandler.InitializeStatesAsync"/>
        /// </summary>
        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            CancellationToken cancellationToken)
        {
            // Single throws when no schema, or more than one, has the configured name, so a bad
            // SchemaName fails before any remote call is made.
            var timelineSchema = ChangeLogSchemas.All
                .Single(s => s.Type.Name == _settingsServerTimeline.SchemaName);

            // The remote state is looked up by schema type name alone, so each schema maps to at
            // most one server timeline here.
            var remoteState = await remote.GetServerTimelineStateAsync(timelineSchema.Type.Name, cancellationToken)
                .ConfigureAwait(false);

            if (remoteState == null)
            {
                // The created master replaces the missing state; the rest of the method reads
                // remoteState members without another null check.
                remoteState = await remote.CreateTimelineMasterAsync(null, null, timelineSchema.Type, false, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Cached timelines whose EnvironmentId equals this device's own are skipped below,
            // because a server timeline belongs to another environment.
            var deviceEnvironmentId = _deviceInfoReader.GetDeviceInfo().EnvironmentId;
            // If several cached timelines match, only the first one is used.
            var localTimeline = _timelineCache.Timelines
                .FirstOrDefault(t =>
                    t.EnvironmentId != deviceEnvironmentId
                    && t.IsIncludedByServerTimeline(TimelineHome.Server, _settingsServerTimeline));

            // Stays null when no cached timeline matches or the local database has no state for
            // its key; both cases lead to a new replica below.
            TimelineSynchronizationState localState = null;
            if (localTimeline != null)
                localState = await local.GetTimelineStateAsync(localTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);

            // Example: the remote key is B and the cached replica has key A, so A is deleted and a
            // replica keyed B is created next.
            if (localState != null && localState.TimelineKey != remoteState.TimelineKey)
            {
                // For some reason there are two local server timelines wiht different keys while schema and home is the same
                // Most probably restored from other environment server data wiihtout synchronizing
                await local.DeleteTimelineAsync(localTimeline.TimelineKey, "Timeline key changed", cancellationToken).ConfigureAwait(false);
                // Cleared so that the following block creates the replica with the remote key.
                localState = null;
            }

            if (localState == null)
            {
                // The replica copies key, name, schema type and home environment from the remote
                // state; LastPublicChangeId?.Sequence passes null when the remote has no public
                // change yet.
                localState = await local.CreateTimelineReplicaAsync(
                    remoteState.TimelineKey,
                    remoteState.TimelineName,
                    remoteState.SchemaType,
                    remoteState.HomeEnvironment,
                    remoteState.LastPublicChangeId?.Sequence,
                    cancellationToken)
                    .ConfigureAwait(false);
            }

            return new TimelineSynchronizationStates(localState, remoteState);
        }

        /// <summary>
        /// <see cref="ITimelineSynchronizationStateHandler.HandleSynchronizationExceptionAsync"/>
        /// </summary>
        public async Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken)
        {
            // No cleanup is done for a missing timeline; it is still reported as handled.
            if (exception is TimelineNotFoundException)
                return true;

            if (exception is TimelineSynchronizationException)
            {
                // The exception message is passed as the reason for the deletion; nothing is
                // deleted when no local state was set up.
                if (states.Local != null)
                    await local.DeleteTimelineAsync(states.Local.TimelineKey, exception.Message, cancellationToken).ConfigureAwait(false);
                return true;
            }

            // Every other exception type is left unhandled.
            return false;
        }
    }
}
