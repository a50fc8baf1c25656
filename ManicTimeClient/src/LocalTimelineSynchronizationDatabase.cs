/*
 * Adapts the local timeline store to the synchronization interface. Each public method reads or
 * changes one timeline through ITimelineService and reports the result as a
 * TimelineSynchronizationState built by CreateTimelineSynchronizationStateAsync. Writes run inside
 * a per-timeline update lock from TimelineLockService, requested with TimelineLockTimeout and
 * released when the using block ends. Reads of state and of new public changes take no lock.
 * Environment details come from TimelineEnvironmentDatabase, looked up by the timeline's
 * EnvironmentId.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
	public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
	{
		public LocalTimelineSynchronizationDatabase(
			ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			_timelineService = timelineService;
			_timelineLockService = timelineLockService;
			_deviceInfoReader = deviceInfoReader;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		/// <summary>
		/// Returns null when no timeline has this key, so callers must treat null as not found
		/// rather than as an empty state.
		/// </summary>
		public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (timeline == null)
				return null;

			return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
		}

		public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			using (var @lock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				// The master sequence is written before the changes are appended, and both happen
				// inside the same lock. When lastMasterChangeSequence is null, the stored property
				// is left untouched.
				if (lastMasterChangeSequence.HasValue)
				{
					var properties = new TimelinePropertyUpdates();
					properties.UpdateLastMasterChangeSequence(lastMasterChangeSequence);
					await @lock.UpdateTimelinePropertiesAsync(properties, cancellationToken).ConfigureAwait(false);
				}
				
				// The lock's AddPrivateChangesAsync receives expectedLastChangeId, and the
				// timeline it returns is the one used to build the reported state.
				var timeline = await @lock.AddPrivateChangesAsync(expectedLastChangeId, changes, cancellationToken).ConfigureAwait(false);
				return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
			string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			// No lock is taken here. A DBConcurrencyException from the read becomes a null result,
			// which callers must handle as no batch this time.
			try
			{
				var changes = await _timelineService.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken)
					.ConfigureAwait(false);

				var state = await CreateTimelineSynchronizationStateAsync(changes.Timeline, cancellationToken).ConfigureAwait(false);
				return new TimelineSynchroniationChanges(state, changes.Changes);
			}
			catch (DBConcurrencyException)
			{
				return null;
			}
		}

		public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
			string timelineKey, string name,
			ChangeLogSchemaType schemaType,
			SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				var schemas = await _timelineService.GetChangeLogSchemasAsync(cancellationToken).ConfigureAwait(false);
				// Schemas match on both type name and version, so a known name with a different
				// version still counts as missing and throws.
				var schema = schemas.FirstOrDefault(s => s.Type.Name == schemaType.Name && s.Type.Version == schemaType.Version);

				if (schema == null)
					throw new Exception("Cannot find change log schema");

				// The replica starts with a single property, the master change sequence it was
				// created from.
				var properties = new TimelineProperty[] {
					new TimelineProperty(TimelineProperty.LastMasterChangeSequence, lastMasterChangeSequence.ToString())
				};

				var timeline = await _timelineService.CreateTimelineAsync(
					new CreateTimeline(timelineKey, name, homeEnvironment.EnvironmentId, schema.Id, properties),
					cancellationToken).ConfigureAwait(false);

				return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
		{
			using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				await _timelineService.DeleteTimelineAsync(timelineKey, reason, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey,
			RandomSequence expectedLastChangeId, int maxChangeCount,
			CancellationToken cancellationToken)
		{
			using (var @lock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				// Normalizing and reading happen inside one lock, so no other holder of the update
				// lock can change the private log between the two calls.
				await @lock.TryNormalizePrivateChangesAsync(expectedLastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
				
				return await _timelineService.GetPrivateChangesAsync(timelineKey, expectedLastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
			}
		}

		private Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			return _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
		}

		private Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			return _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
		}

		private async Task<TimelineSynchronizationState> CreateTimelineSynchronizationStateAsync(Timeline timeline, CancellationToken cancellationToken)
		{
			// The environment lookup may find nothing. In that case DeviceName stays null, while
			// EnvironmentId is still taken from the timeline.
			var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

			// The private log counts as having changes only when it exists and has a committed
			// end. The last argument is true only when there is no private log at all.
			// PublicChangeLog is dereferenced directly, so it must not be null.
			return new TimelineSynchronizationState(
				timeline.TimelineKey,
				timeline.Name,
				new SystemEnvironment
				{
					EnvironmentId = timeline.EnvironmentId, 
					DeviceName = environment?.Environment?.DeviceName
				},
				timeline.Schema.Type,
				timeline.PublicChangeLog.CommitedRange?.To,
				timeline.PrivateChangeLog?.CommitedRange?.To != null,
				timeline.PublicChangeLog.LastGarbageCollectedChangeId,
				timeline.PrivateChangeLog == null);
		}

		/// <summary>
		/// Passed as the wait limit to every lock request made by this class.
		/// </summary>
		private static readonly TimeSpan TimelineLockTimeout = TimeSpan.FromSeconds(5);

		private readonly ITimelineService _timelineService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	}
}
