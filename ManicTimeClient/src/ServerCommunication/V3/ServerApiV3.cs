/*
 * Talks to a server's versioned JSON API: it probes which authentication scheme the server
 * demands, authenticates with NTLM or a password-grant token request, and reads, publishes,
 * deletes and exchanges change sets on timelines. Most operations fetch the home resource at the
 * server URL and follow its named links, and timeline operations reach a timeline's own links from
 * the timeline listing. Timeline "self" and "manictime/addchanges" URLs are stored in the shared
 * UrlCache, keyed by server URL and timeline key, so later calls can skip those discovery round
 * trips. When a request to a cached URL throws, the error is logged and the code falls back to
 * discovery. Every request is built by CreateApiRequest, so each one carries the API's Accept
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Servers.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerCommunication.V3
{
    public class ServerApiV3
    {
        /// <summary>
        /// The vendor media type is sent as the Accept header on every request and as the content
        /// type of request bodies, so both directions use the v3 representation.
        /// </summary>
        private static readonly string ApiContentType = "application/vnd.manictime.v3+json";
        private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

        private readonly ServerHttpClientSender _sender;
        private readonly string _serverUrl;
        private readonly UrlCache _urlCache;

        /// <summary>
        /// Only serverUrl is checked for null; sender and urlCache are stored as given and used by
        /// later calls.
        /// </summary>
        public ServerApiV3(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
        {
            if (serverUrl == null) throw new ArgumentNullException("serverUrl");
            _sender = sender;
            _serverUrl = serverUrl;
            _urlCache = urlCache;
        }

        /// <summary>
        /// Sends an anonymous GET to the server root with success checking turned off, so a 401
        /// challenge comes back as a response instead of an exception.
        /// </summary>
        public async Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
        {
            var response = await _sender.SendAsync(
                CreateApiRequest(HttpMethod.Get, _serverUrl).SetCredentials(NoCredentials.Value).SetEnsureSuccessStatusCode(false),
                cancellationToken).ConfigureAwait(false);
            // Only a 401 challenge is accepted; any other status, 200 included, throws, so a
            // server that lets anonymous callers in yields an exception rather than a scheme.
            if (response.StatusCode != HttpStatusCode.Unauthorized) throw new HttpStatusCodeException(response.StatusCode);
            return GetAuthenticationType(response.Headers);
        }

        /// <summary>
        /// Returns Success on 200. On 401 it reads the challenge: if the server still asks for
        /// NTLM, the credentials were rejected; if it asks for another scheme, NTLM is unsupported.
        /// Any other status throws.
        /// </summary>
        public async Task<HttpAuthenticationResult> AuthenticateNtlmAsync(ICredentials credentials, CancellationToken cancellationToken)
        {
            if (credentials == null) throw new ArgumentNullException("credentials");
            var response = await _sender.SendAsync(
                CreateApiRequest(HttpMethod.Get, _serverUrl).SetCredentials(new NtlmCredentials(credentials)).SetEnsureSuccessStatusCode(false),
                cancellationToken).ConfigureAwait(false);
            if (!response.StatusCode.IsAnyOf(HttpStatusCode.OK, HttpStatusCode.Unauthorized)) throw new HttpStatusCodeException(response.StatusCode);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Ok.
                return new HttpAuthenticationResult(HttpAuthenticationStatus.Success, HttpAuthenticationMethods.Ntlm);
            }
            var authenticationType = GetAuthenticationType(response.Headers);
            var status = authenticationType == HttpAuthenticationMethods.Ntlm
                ? HttpAuthenticationStatus.InvalidCredentials
                : HttpAuthenticationStatus.UnsupportedAuthenticationMethod;
            return new HttpAuthenticationResult(status, authenticationType);
        }

        /// <summary>
        /// Runs a two-step password grant: an anonymous GET must return a 401 bearer challenge
        /// whose body still carries the home resource with the token link, and then the encoded
        /// credentials are posted to that link.
        /// </summary>
        public async Task<OAuthHttpAuthenticationResult> AuthenticateOAuthAsync(string username, string password, CancellationToken cancellationToken)
        {
            if (username == null) throw new ArgumentNullException("username");
            if (password == null) throw new ArgumentNullException("password");
            // Deserialization errors are not thrown here, so the scheme check below can run even
            // when a non-bearer server's 401 body cannot be parsed as a home resource.
            var request = CreateApiRequest(HttpMethod.Get, _serverUrl)
                .SetCredentials(NoCredentials.Value)
                .SetEnsureSuccessStatusCode(false)
                .SetThrowExceptionOnDeserializationError(false);
            var response = await _sender.SendAsync<HomeResource>(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized) throw new HttpStatusCodeException(response.StatusCode);
            var authenticationType = GetAuthenticationType(response.Headers);
            if (authenticationType != HttpAuthenticationMethods.Bearer)
            {
                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, authenticationType, null);
            }
            // The body only matters once bearer is confirmed, so a parse failure is raised here
            // and not before the scheme check.
            if (response.ResourceDeserializationException != null) throw new InvalidOperationException("Error deserializing http content", response.ResourceDeserializationException);
            var tokenUrl = response.Resource.Links.Url("manictime/token");
            if (tokenUrl == null) throw new InvalidOperationException("Token url not found.");
            // Username and password are URL-encoded so that characters such as '&' or '=' in them
            // cannot split or add form fields.
            var content = new StringContent(string.Format("grant_type=password&username={0}&password={1}", QueryStringHelper.UrlEncode(username), QueryStringHelper.UrlEncode(password)), null, MediaTypes.FormUrlEncoded);
            var tokenRequest = CreateApiRequest(HttpMethod.Post, tokenUrl).SetCredentials(NoCredentials.Value).SetEnsureSuccessStatusCode(false).SetContent(content);
            var tokenResponse = await _sender.SendAsync<V3RopcgResponseResource>(tokenRequest, cancellationToken).ConfigureAwait(false);
            // 400 is allowed through because the token endpoint reports rejected credentials that
            // way; any status other than 200 or 400 throws.
            if (!tokenResponse.StatusCode.IsAnyOf(HttpStatusCode.OK, HttpStatusCode.BadRequest)) throw new HttpStatusCodeException(tokenResponse.StatusCode);
            if (tokenResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                // With a body whose error is anything other than invalid_grant (compared
                // case-insensitively), this throws. With no parsed body, the expression yields
                // null, the ?? turns that into false, and the 400 is reported as invalid
                // credentials.
                if (!tokenResponse.Resource?.Error.EqualsIgnoringCase("invalid_grant") ?? false)
                {
                    throw new InvalidOperationException(string.Format("Unknown error: {0}", tokenResponse.Resource?.Error));
                }
                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, authenticationType, null);
            }
            // A 200 response without a token is treated as a failure, not as a success with a null
            // token.
            if (tokenResponse.Resource?.Token == null)
            {
                throw new InvalidOperationException("Token not received");
            }
            return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.Success, authenticationType, tokenResponse.Resource?.Token);
        }

        /// <summary>
        /// Fetches the home resource fresh on every call; nothing here caches it, so each operation
        /// that starts from home costs one extra request.
        /// </summary>
        public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            var request = CreateApiRequest(HttpMethod.Get, _serverUrl);
            return _sender.SendAsync<HomeResource>(request, cancellationToken);
        }

        /// <summary>
        /// Finds the timelines link on the home resource and adds the filters as query parameters;
        /// ownedOnly is written with bool.ToString, so it appears as "True" or "False".
        /// </summary>
        public async Task<ServerHttpResponse<TimelinesResource>> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/timelines");
            if (url == null) throw new InvalidOperationException("Timelines link not present.");
            var uri = new UriBuilder(url)
                .WithQueryParameter("timelineKey", timelineKey)
                .WithQueryParameter("ownedOnly", ownedOnly.ToString())
                .WithQueryParameter("environmentId", environmentId)
                .WithQueryParameter("schemaName", schemaName)
                .ToString();
            var request = CreateApiRequest(HttpMethod.Get, uri);
            return await _sender.SendAsync<TimelinesResource>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Tries the cached self URL first. Otherwise it lists timelines filtered by key, picks the
        /// exact key match and caches that timeline's self link for next time.
        /// </summary>
        public async Task<ServerHttpResponse<TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var response = await TryGetTimelineFromCachedUrlAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (response != null) return response;
            var timelinesResponse = await GetTimelinesAsync(timelineKey, false, null, null, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no entry has the key and throws if more than one
            // entry has it.
            var timeline = timelinesResponse.Resource.Timelines.SingleOrDefault(t => t.TimelineKey == timelineKey);
            if (timeline != null)
            {
                _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "self", timeline.Links.Url("self"));
            }
            // The listing response is handed back with the matched timeline, or null, as its
            // resource, so callers must check Resource and not only the response.
            return timelinesResponse.WithResource(timeline);
        }

        /// <summary>
        /// Resolves the timeline first (possibly through the cache) and then sends DELETE to its
        /// self link; an unknown key throws before any delete is sent.
        /// </summary>
        public async Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null || timeline.Resource == null)
            {
                throw new InvalidOperationException(string.Format("Timeline {0} not found on server '{1}'.", timelineKey, _serverUrl));
            }
            return await _sender.SendAsync(CreateApiRequest(HttpMethod.Delete, timeline.Resource.Links.Url("self")), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null timelineKey asks the server to create the key and is allowed only for the tag
        /// schema. A non-null key posts a new timeline resource with the "Changes" update protocol
        /// to the home resource's timelines link.
        /// </summary>
        public async Task<ServerHttpResponse<TimelineResource>> PublishTimelineAsync(string timelineKey, string name, V3TimelineSchemaResource schema, bool republish, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/timelines");
            if (url == null) throw new InvalidOperationException("Cannot publish timelines to selected server.");
            if (timelineKey == null && schema.Name != ChangeLogSchemas.Tag.Type.Name) throw new InvalidOperationException("Only server tag timelines are supported.");
            // Servers that are too old for key-less creation take one of two paths: those with
            // tag-timeline support get a request to a separate endpoint, and all others get
            // ServerVersionNotSupportedException carrying the minimum server version for the
            // feature.
            if (timelineKey == null && !ServerFeatures.SupportsFeature(ServerFeatures.CreateServerTagTimeline, homeResponse.ServerVersion))
            {
                // If server does not support create server tag timeline, but supports server tag timeline:
                if (ServerFeatures.SupportsFeature(ServerFeatures.ServerTagTimeline, homeResponse.ServerVersion))
                {
                    var createServerTagTimelineUrl = new Uri(new Uri(string.Format("{0}/", _serverUrl)), new Uri("./personal/dayview/createservertagtimeline/", UriKind.Relative)).AbsoluteUri;
                    var createServerTagTimelineResponse = await _sender.SendAsync<dynamic>(CreateApiRequest(HttpMethod.Post, createServerTagTimelineUrl), cancellationToken).ConfigureAwait(false);
                    // The body is deserialized as dynamic and only its timelineKey member is read.
                    // The timeline is then fetched through GetTimelineAsync, which also caches its
                    // self link.
                    var createServerTagTimelineKey = createServerTagTimelineResponse.Resource["timelineKey"].ToString();
                    return await GetTimelineAsync(createServerTagTimelineKey, cancellationToken).ConfigureAwait(false);
                }
                throw new ServerVersionNotSupportedException("Server does not support creating server timelines from remote device.", ServerFeatures.GetMinServerVersionForFeature(ServerFeatures.CreateServerTagTimeline));
            }
            var timelineResource = new TimelineResource
            {
                TimelineKey = timelineKey,
                Name = name,
                Schema = schema,
                UpdateProtocol = "Changes",
                Republish = republish,
            };
            return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Post, url, timelineResource), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses a cached getchanges URL when there is one; if that request throws, the exception is
        /// logged and swallowed, and the link is found again through the timeline resource.
        /// </summary>
        public async Task<ServerHttpResponse<TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            var changesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/getchanges");
            if (changesUrl != null)
            {
                try
                {
                    return await GetChangesFromUrlAsync(changesUrl, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                    // Fallback to getting timeline url from params.
                }
            }
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // A timeline missing from the listing surfaces here as a null resource, which is
            // turned into an exception naming the key.
            if (timelineResponse.Resource == null) throw new InvalidOperationException("Timeline not found: " + timelineKey);
            changesUrl = timelineResponse.Resource.Links.Url("manictime/getchanges");
            if (changesUrl == null) throw new InvalidOperationException(string.Format("Timeline '{0}' does not contain get changes link.", timelineKey));
            return await GetChangesFromUrlAsync(changesUrl, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same cache-then-discover pattern as GetChangesAsync. After discovery it
        /// stores the addchanges link, so the next send can post directly.
        /// </summary>
        public async Task<ServerHttpResponse<TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
        {
            var addChangesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges");
            if (addChangesUrl != null)
            {
                try
                {
                    // A throwing post to a cached URL is logged and retried through discovery. The
                    // cache entry is not removed here, but it is overwritten after discovery
                    // succeeds.
                    return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Post, addChangesUrl, changes), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                    // Fallback to getting timeline url from params.
                }
            }
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken);
            if (timelineResponse.Resource == null) throw new InvalidOperationException("Timeline not found: " + timelineKey);
            addChangesUrl = timelineResponse.Resource.Links.Url("manictime/addchanges");
            if (addChangesUrl == null) throw new InvalidOperationException(string.Format("Timeline '{0}' does not contain add changes link.", timelineKey));
            _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges", addChangesUrl);
            return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Post, addChangesUrl, changes), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends the paging parameters to the changes link; for example, afterChangeId "42" with
        /// maxChangeCount 500 adds afterChangeId=42 and maxChangeCount=500, and a null count is
        /// passed on as null.
        /// </summary>
        private Task<ServerHttpResponse<TimelineResource>> GetChangesFromUrlAsync(string changesUrl, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            var uri = new UriBuilder(changesUrl)
                .WithQueryParameter("afterChangeId", afterChangeId)
                .WithQueryParameter("maxChangeCount", maxChangeCount.HasValue ? maxChangeCount.Value.ToString() : null)
                .ToString();
            return _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Get, uri), cancellationToken);
        }

        /// <summary>
        /// Returns null both when no self URL is cached and when the cached request throws, which
        /// tells GetTimelineAsync to fall back to the listing.
        /// </summary>
        private async Task<ServerHttpResponse<TimelineResource>> TryGetTimelineFromCachedUrlAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "self");
            if (cachedUrl != null)
            {
                try
                {
                    return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Get, cachedUrl), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                    // The failing self URL is dropped so that later calls skip straight to the
                    // listing until a fresh link is cached again.
                    _urlCache.RemoveTimelineUrl(_serverUrl, timelineKey, "self");
                    // Fallback to getting timeline url from params.
                }
            }
            return null;
        }

        /// <summary>
        /// Reads only the first WWW-Authenticate value and returns null when the header is absent.
        /// </summary>
        private static string GetAuthenticationType(HttpHeaders headers)
        {
            IEnumerable<string> values;
            return headers.TryGetValues("WWW-Authenticate", out values) ? GetAuthenticationType(values.FirstOrDefault()) : null;
        }

        /// <summary>
        /// Keeps the text before the first space or comma, trimmed and lower-cased: "Bearer
        /// realm=\"api\"" gives "bearer", "NTLM, Negotiate" gives "ntlm", and a bare "Basic" gives
        /// "basic".
        /// </summary>
        private static string GetAuthenticationType(string wwwAuthenticateHeaderValue)
        {
            var delimiterIndex = wwwAuthenticateHeaderValue.IndexOfAny(new []{ ' ', ',' });
            return delimiterIndex == -1 ? wwwAuthenticateHeaderValue.Trim().ToLowerInvariant() : wwwAuthenticateHeaderValue.Substring(0, delimiterIndex).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Overload for requests without a body; it only adds the Accept header.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
        {
            return new ServerHttpRequest(method, url).AddHeader(ApiAcceptHeader);
        }

        /// <summary>
        /// Overload for requests with a body: the content is serialized with the shared serializer
        /// settings and labelled with the API media type, and the same Accept header is added.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
        {
            return new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings).AddHeader(ApiAcceptHeader);
        }
    }
}
