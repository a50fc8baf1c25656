/*
 * Sends timeline synchronization calls to a remote server over HTTP. Each method builds a fresh
 * HTTP client from the factory, using the server URL, credentials and default headers held in the
 * fields, and sends one request. The returned timeline resource is turned into a
 * TimelineSynchronizationState by the shared converter at the bottom. This applies to publishing a
 * timeline, reading one by key, finding the server's own timeline for a schema, fetching changes
 * after an id, and appending changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        /// <summary>
        /// These are set once at construction and passed to the factory for every client it
        /// creates.
        /// </summary>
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
            // The overwrite choice goes to the server as the republish flag of the publish request.
            var v3ChangeSchema = V3TimelineSchemaResource.Create(schemaType);

            // The server's answer to the publish request is converted like any other timeline
            // resource.
            return CreateTimelineSynchronizationState(
                (await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .PublishTimelineAsync(timelineKey, name, v3ChangeSchema, overwriteIfExists, cancellationToken)
                    .ConfigureAwait(false)).Resource);
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // A timeline the server does not have gives a null state.
            var timeline = (await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .GetTimelineAsync(timelineKey, cancellationToken)
                    .ConfigureAwait(false)).Resource;
            return timeline != null ? CreateTimelineSynchronizationState(timeline) : null;
        }

        public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
        {
            // Asks for every timeline with the schema in a single request.
            var timelines = await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders).GetTimelinesAsync(
                   null, false, null, schemaName, cancellationToken).ConfigureAwait(false);

            // The schema name is checked again here. A timeline is kept only if its home
            // environment is the server's own environment and it exposes an addchanges link; among
            // those, the earliest created is returned. For example, of two matching timelines
            // created a day apart, the older one is returned, and a matching timeline homed on
            // another environment is never chosen.
            var timeline = timelines.Resource.Timelines.Where(t => t.HomeEnvironment.EnvironmentId == timelines.ServerEnvironmentId && t.Schema.Name == schemaName && t.Links.Url("manictime/addchanges") != null).OrderBy(t => t.CreatedAt).FirstOrDefault();

            return timeline != null ? CreateTimelineSynchronizationState(timeline) : null;
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            // A null afterChangeId is sent as null instead of a formatted id, and maxChangeCount
            // is passed to the server unchanged.
            var timeline = (await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials,
                _defaultRequestHeaders).GetChangesAsync(
                timelineKey, afterChangeId?.Format(), maxChangeCount, cancellationToken).ConfigureAwait(false)).Resource;

            // The timeline's state travels with the changes, so the caller sees how far the
            // server's log reaches.
            return new TimelineSynchroniationChanges(
                CreateTimelineSynchronizationState(timeline),
                timeline.Changes.Select(c => c.CreateChange()).ToArray());
        }

        /// <summary>
        /// The server appends the changes only if its log still ends at expectedLastChangeId; it
        /// takes no lock key.
        /// </summary>
        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            // Change ids travel as formatted RandomSequence strings, so a null
            // expectedLastChangeId stays null; each Change is mapped to its V3 resource in the
            // same order.
            var changesRequestResource = new V3ChangesPostRequestResource
            {
                Schema = V3TimelineSchemaResource.Create(schemaType),
                ExpectedLastChangeId = expectedLastChangeId?.Format(),
                Changes = changes.Select(V3ChangeResource.Create).ToArray()
            };

            return CreateTimelineSynchronizationState(
                (await _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders)
                    .SendChangesAsync(timelineKey, changesRequestResource, cancellationToken)
                    .ConfigureAwait(false)).Resource);
        }

        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies the home environment's id and device name into a new SystemEnvironment, and
        /// parses the last change id and last garbage-collected change id back into RandomSequence
        /// values; the two boolean arguments are the constants false and true.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(TimelineResource timeline)
        {
            return new TimelineSynchronizationState(
                timeline.TimelineKey, timeline.Name, new Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment() {EnvironmentId = timeline.HomeEnvironment.EnvironmentId, DeviceName = timeline.HomeEnvironment.DeviceName}, timeline.Schema.CreateSchemaType(),
                RandomSequence.Parse(timeline.LastChangeId), false, RandomSequence.Parse(timeline.LastGarbageCollectedChangeId), true);
        }
    }
}
