/*
 * Builds ServerHttpClient instances from a server URL, credentials and caller headers. Each client
 * also gets the serializer settings, a shared retry policy, a request-sender cache and a URL
 * cache. Extra headers describing the local system are appended to the caller's headers when the
 * client is created.
 */
using ManicTime.Client.HttpRequestSending;
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientFactory
    {
        private readonly UrlCache _urlCache;
        private readonly ServerHttpHeaders _serverHttpHeaders;
        private readonly IServerHttpRetryPolicy _serverHttpRetryPolicy;
        private readonly HttpRequestSenderCache _httpRequestSenderCache;

        /// <summary>
        /// All four dependencies are kept for the factory's lifetime and handed to every client it
        /// creates.
        /// </summary>
        public ServerHttpClientFactory(UrlCache urlCache,
            ServerHttpHeaders serverHttpHeaders,
            IServerHttpRetryPolicy serverHttpRetryPolicy,
            HttpRequestSenderCache httpRequestSenderCache)
        {
            _urlCache = urlCache;
            _serverHttpHeaders = serverHttpHeaders;
            _serverHttpRetryPolicy = serverHttpRetryPolicy;
            _httpRequestSenderCache = httpRequestSenderCache;
        }

        public ServerHttpClient CreateHttpClient(string serverUrl,
                                                 IServerHttpCredentials credentials,
                                                 KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            // A null header array counts as empty, and the caller's headers come before the
            // environment headers. For example, one caller header plus two environment headers
            // gives an array of three with the caller's header first. ToArray runs Enumerate once
            // here, so each client keeps the environment values read at creation time.
            var headers = (defaultRequestHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>())
                                        .Concat(_serverHttpHeaders.Enumerate())
                                        .ToArray();
            return new ServerHttpClient(serverUrl,
                                        credentials,
                                        headers,
                                        ServerHttpSettings.SerializerSettings,
                                        _serverHttpRetryPolicy,
                                        _httpRequestSenderCache,
                                        _urlCache);
        }
    }
}
