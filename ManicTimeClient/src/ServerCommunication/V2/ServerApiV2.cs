/*
 * Wraps the V2 media type for tag-combination lists. Each list operation first fetches the server
 * home resource, then looks up the tag-combination list link in it and sends the real request to
 * that URL. If the link is missing, the method returns null instead of failing. A read can send an
 * etag so the server can answer 304 Not Modified, and any other non-success status then throws.
 * Every request carries the V2 Accept header, and request bodies are serialized with the shared
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V2.Resources;

namespace ManicTime.Client.ServerCommunication.V2
{
    public class ServerApiV2
    {
        private readonly ServerHttpClientSender _sender;
        private readonly string _serverUrl;

        public ServerApiV2(ServerHttpClientSender sender, string serverUrl)
        {
            // The URL is checked here because it is the request address for GetHomeAsync.
            if (serverUrl == null)
                throw new ArgumentNullException(nameof(serverUrl));

            _sender = sender;
            _serverUrl = serverUrl;
        }

        public Task<ServerHttpResponse<V2HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            return _sender.SendAsync<V2HomeResource>(
                CreateApiRequest(HttpMethod.Get, _serverUrl), cancellationToken);
        }

        public async Task<ServerHttpResponse<TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
        {
            // The home resource is not cached, so every call makes two round trips.
            var homeResponse = await GetHomeAsync(cancellationToken);
            var url = homeResponse.Resource.Links.Url("manictime/tagcombinationlist");
            // Null here means the server offers no tag-combination list; callers must handle a
            // null response.
            if (url == null)
                return null;
            var httpRequest = CreateApiRequest(HttpMethod.Get, url);

            // With an etag, the server can reply 304 when the list has not changed since that
            // version.
            if (!string.IsNullOrEmpty(etag))
                httpRequest.Headers.Add("If-None-Match", etag);

            // Automatic success checking is turned off so a 304 reaches the status test below
            // instead of being treated as an error.
            httpRequest.EnsureSuccessStatusCode = false;

            var getTagCombinationsListResponse = await _sender.SendAsync<TagCombinationListResource>(httpRequest, cancellationToken).ConfigureAwait(false);
            if (getTagCombinationsListResponse.StatusCode == HttpStatusCode.NotModified)
                return getTagCombinationsListResponse;

            // A bare response message with the same status is built only so
            // EnsureSuccessStatusCode can throw HttpRequestException for any non-2xx status other
            // than the 304 already returned.
            var result = new HttpResponseMessage(getTagCombinationsListResponse.StatusCode);
            result.EnsureSuccessStatusCode();

            return getTagCombinationsListResponse;
        }

        public async Task<ServerHttpResponse<TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken);
            var url = homeResponse.Resource.Links.Url("manictime/tagcombinationlist");
            // As with the read, a missing link gives null and nothing is posted.
            if (url == null)
                return null;

            var request = new TagCombinationListResource
            {
                TagCombinations = tagCombinations
            };
            return await _sender.SendAsync<TagCombinationListResource>(
                CreateApiRequest(HttpMethod.Post, url, request), cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The vendor media type used both as the Accept value and as the body content type.
        /// </summary>
        private static readonly string ApiContentType = "application/vnd.manictime.v2+json";
        private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
        {
            return new ServerHttpRequest(method, url)
                .AddHeader(ApiAcceptHeader);
        }

        /// <summary>
        /// The content object is serialized with the shared settings and sent as the V2 media type.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
        {
            return new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings)
                .AddHeader(ApiAcceptHeader);
        }
    }
}
