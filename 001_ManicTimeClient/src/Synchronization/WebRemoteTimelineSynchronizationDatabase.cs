using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.Json;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using PostChangesResource = Shared.Storage.ServerApi.PostChangesResource;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Remote timeline store that talks to the server's v3 timeline API over HTTP. Each call builds
    /// a fresh client from the factory with the same URL, credentials and default headers.
    /// </summary>
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;

        public WebRemoteTimelineSynchronizationDatabase(ServerHttpClientFactory serverHttpClientFactory, string serverUrl, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        public async Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool overwriteIfExists, CancellationToken cancellationToken)
        {
            // The schema resource is built with its second flag false, and the overwrite choice
            // goes to the server with the create request.
            var v3ChangeSchema = new V3ChangeSchemaResource(schemaType, false);
            var createTimelineResources = new CreateTimelineResource(timelineKey, name, v3ChangeSchema, overwriteIfExists);

            return CreateTimelineSynchronizationState(
                await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .PostJsonAsync<TimelineResource>("manictime/v3/timelines", createTimelineResources, cancellationToken)
                    .ConfigureAwait(false));
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return CreateTimelineSynchronizationState(
                await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .GetJsonAsync<TimelineResource>("manictime/v3/timelines/" + Uri.EscapeDataString(timelineKey), cancellationToken)
                    .ConfigureAwait(false));
        }

        public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
        {
            // Asks for int.MaxValue timelines so that a single request returns the whole list
            // rather than one page.
            var timelines = await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders).GetJsonAsync<TimelinesResource>(
                   "manictime/v3/timelines?count=" + int.MaxValue, cancellationToken).ConfigureAwait(false);

            // Keeps only timelines homed on this server's own environment, with the wanted schema,
            // that offer an addchanges link. Of these the earliest created wins, so repeated calls
            // pick the same one.
            var timeline = (timelines.Resource.Timelines as IEnumerable<TimelineResource>).Where(t => { return t.HomeEnvironment.EnvironmentId == timelines.ServerEnvironmentId && t.Schema.Name == schemaName && t.Links.Url("manictime/addchanges") != null; }).OrderBy(t => { return t.CreatedAt; }).FirstOrDefault();

            // Returns null when nothing matches; callers must handle that case.
            return timeline != null ? CreateTimelineSynchronizationState(timeline) : null;
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            // Changes are paged by the last id already held. With afterChangeId A and
            // maxChangeCount 100, at most the next 100 changes after A come back.
            var tl = (await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials,
                _defaultRequestHeaders).GetJsonAsync<TimelineResource>(
                "manictime/v3/timelines/" + Uri.EscapeDataString(timelineKey) + "?includeChanges=true&afterChangeId=" + afterChangeId.Format() + "&maxChangeCount=" + maxChangeCount, cancellationToken).ConfigureAwait(false)).Resource;

            // The lock state travels with the changes so the caller can see whether another writer
            // holds the timeline.
            return new TimelineSynchroniationChanges(
                tl.TimelineState.HasActiveLock,
                tl.TimelineState.LockKey,
                tl.Changes.Changes.Select((c) => {
                    return c.CreateChange();
                }).ToArray());
        }

        /// <summary>
        /// expectedLastChangeId is not sent; only the lock key guards the append.
        /// </summary>
        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            var changesRequestResource = new V3ChangesPostRequestResource(V3ChangesPostRequestType.FEED, changes);

            return CreateTimelineSynchronizationState(
                await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .PostJsonAsync<TimelineResource>("manictime/v3/timelines/" + Uri.EscapeDataString(timelineKey) + "/addChanges?lockKey=" + Uri.EscapeDataString(publicChangeLogLockKey), changesRequestResource, cancellationToken)
                    .ConfigureAwait(false));
        }

        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps the server resource to local state. Both change ids go through
        /// RandomSequence.Parse, so the resource must carry values that parse.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(TimelineResource timeline)
        {
            return new TimelineSynchronizationState(
                timeline.TimelineKey, timeline.Name, new Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment() {EnvironmentId = timeline.HomeEnvironment.EnvironmentId, DeviceName = timeline.HomeEnvironment.DeviceName}, timeline.Schema.CreateSchemaType(),
                RandomSequence.Parse(timeline.LastChangeId), false, RandomSequence.Parse(timeline.LastGarbageCollectedChangeId), true);
        }
    }
}
