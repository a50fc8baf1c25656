/*
 * Combines one HTTP sender with V2 and V3 API wrappers, both aimed at the same server URL.
 * Authentication, home, timeline and change-log calls are forwarded to the V3 wrapper, and
 * tag-combination list calls go to the V2 wrapper. Both wrappers share the single sender, so
 * credentials, default headers, serializer settings, retry policy and the request-sender cache
 * apply the same way to every call. The client owns that sender and disposes it in Dispose, after
 * which both wrappers still hold the disposed sender.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using ManicTime.Client.HttpRequestSending;
using Oblatix.ManicTime.Shared.Clock;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.ServerCommunication.V2.Resources;
using Shared.Storage.Databases.Timelines;
using System.Reactive.Linq;
using ManicTime.Client.Storage.ServerCommunication;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Public methods here hold no logic; each passes its arguments unchanged to one wrapper and
    /// returns that wrapper's task.
    /// </summary>
    public class ServerHttpClient : IDisposable
    {
        /// <summary>
        /// Created in the constructor and owned by this client; both API wrappers receive this same
        /// instance.
        /// </summary>
        private readonly ServerHttpClientSender _sender;
        private readonly ServerApiV2 _apiV2;
        private readonly ServerApiV3 _apiV3;

        /// <summary>
        /// A null serverUrl makes the ServerApiV2 constructor throw ArgumentNullException; the
        /// sender has already been created at that point.
        /// </summary>
        public ServerHttpClient(string serverUrl,
                                IServerHttpCredentials credentials,
                                IEnumerable<KeyValuePair<string, string>> defaultRequestHeaders,
                                JsonSerializerSettings serializerSettings,
                                IServerHttpRetryPolicy retryPolicy,
                                HttpRequestSenderCache httpRequestSenderCache,
                                UrlCache urlCache)
        {
            _sender = new ServerHttpClientSender(credentials, defaultRequestHeaders, serializerSettings, retryPolicy, httpRequestSenderCache);
            _apiV2 = new ServerApiV2(_sender, serverUrl);
            // Only the V3 wrapper receives the URL cache; the V2 wrapper fetches its home resource
            // on every call instead.
            _apiV3 = new ServerApiV3(_sender, serverUrl, urlCache);
        }

        public Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
            => _apiV3.GetAuthenticationTypeAsync(cancellationToken);

        /// <summary>
        /// The credentials passed here go straight to the V3 wrapper and are separate from the
        /// IServerHttpCredentials given to the sender.
        /// </summary>
        public Task<HttpAuthenticationResult> AuthenticateNtlmAsync(ICredentials credentials, CancellationToken cancellationToken)
            => _apiV3.AuthenticateNtlmAsync(credentials, cancellationToken);

        public Task<OAuthHttpAuthenticationResult> AuthenticateOAuthAsync(string username, string password, CancellationToken cancellationToken)
            => _apiV3.AuthenticateOAuthAsync(username, password, cancellationToken);

        public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
            => _apiV3.GetHomeAsync(cancellationToken);

        /// <summary>
        /// The timeline key, owned-only flag, environment id and schema name are forwarded as
        /// given; any filtering happens in the V3 wrapper.
        /// </summary>
        public Task<ServerHttpResponse<TimelinesResource>> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
            => _apiV3.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, cancellationToken);

        public Task<ServerHttpResponse<TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
            => _apiV3.GetTimelineAsync(timelineKey, cancellationToken);

        public Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
            => _apiV3.DeleteTimelineAsync(timelineKey, cancellationToken);

        public Task<ServerHttpResponse<TimelineResource>> PublishTimelineAsync(string timelineKey,
                                                                               string name,
                                                                               V3TimelineSchemaResource schema,
                                                                               bool republish,
                                                                               CancellationToken cancellationToken)
            => _apiV3.PublishTimelineAsync(timelineKey, name, schema, republish, cancellationToken);

        /// <summary>
        /// A null maxChangeCount is passed through unchanged; afterChangeId marks where in the
        /// change log the returned changes start.
        /// </summary>
        public Task<ServerHttpResponse<TimelineResource>> GetChangesAsync(string timelineKey,
                                                                          string afterChangeId,
                                                                          int? maxChangeCount,
                                                                          CancellationToken cancellationToken)
            => _apiV3.GetChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);

        /// <summary>
        /// The request resource carries the schema, the expected last change id and the changes to
        /// post.
        /// </summary>
        public Task<ServerHttpResponse<TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
            => _apiV3.SendChangesAsync(timelineKey, changes, cancellationToken);

        /// <summary>
        /// Through the V2 wrapper this can return null when the server home has no tag-combination
        /// list link, or a 304 response when the etag still matches.
        /// </summary>
        public Task<ServerHttpResponse<TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
            => _apiV2.GetTagCombinationListAsync(etag, cancellationToken);

        /// <summary>
        /// Also returns null when the server home has no tag-combination list link.
        /// </summary>
        public Task<ServerHttpResponse<TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
            => _apiV2.PublishTagCombinationListAsync(tagCombinations, cancellationToken);

        /// <summary>
        /// Only the sender is disposed, because it is the sole resource this client creates.
        /// </summary>
        public void Dispose()
        {
            _sender.Dispose();
        }
    }
}
