/*
 * Describes server requests and responses and sends them over HTTP. A ServerHttpRequest is built
 * fluently with method, URL, headers, content, credentials and error-handling flags. The sender
 * picks the request's credentials or its own, takes the cached HttpClient for them, and buffers
 * the content to bytes once. For each retry attempt it builds a fresh message. The result is
 * either a plain ServerHttpResponse or one that also carries the body deserialized from JSON.
 * UrlCache is a separate thread-safe map of links keyed by server URL, timeline key and relation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.HttpRequestSending;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Http;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The credentials an HTTP client answers a server's challenge with; null for none.
    /// </summary>
    public interface IServerHttpCredentials
    {
        ICredentials Credentials { get; }
    }

    /// <summary>
    /// Has a private constructor and a single static instance, so every request without credentials
    /// uses one cache key and one HttpClient.
    /// </summary>
    public class NoCredentials : IServerHttpCredentials
    {
        public static readonly NoCredentials Value = new NoCredentials();

        private NoCredentials()
        {
        }

        public ICredentials Credentials => null;
    }

    public class NtlmCredentials : IServerHttpCredentials
    {
        public NtlmCredentials(ICredentials credentials)
        {
            Credentials = credentials;
        }

        public ICredentials Credentials { get; }
    }

    /// <summary>
    /// One request to the server; its content is sent again as it is when the request is retried.
    /// </summary>
    public class ServerHttpRequest
    {
        public ServerHttpRequest(HttpMethod method, string url)
        {
            Method = method;
            Url = url;
        }

        public ServerHttpRequest(HttpMethod method, string url, object content, string contentType, JsonSerializerSettings serializerSettings)
            : this(method, url)
        {
            // The object is serialized to JSON once, here, with the given settings and UTF-8
            // encoding. The sender reads these bytes again for each retry.
            Content = new StringContent(JsonConvert.SerializeObject(content, serializerSettings), Encoding.UTF8, contentType);
        }

        public HttpMethod Method { get; }
        public string Url { get; }
        /// <summary>
        /// AddHeader overwrites a name that is already present, so each name holds only its last
        /// value.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public HttpContent Content { get; private set; }

        /// <summary>
        /// Null uses the credentials of the sender.
        /// </summary>
        public IServerHttpCredentials Credentials { get; private set; }

        /// <summary>
        /// When true, a status outside 2xx throws HttpStatusCodeException.
        /// </summary>
        public bool EnsureSuccessStatusCode { get; set; } = true;

        /// <summary>
        /// When true, which is the default, a body that is not valid JSON makes SendAsync&lt;T&gt;
        /// throw. When false, the error is returned in ResourceDeserializationException instead.
        /// </summary>
        public bool ThrowExceptionOnDeserializationError { get; private set; } = true;

        public ServerHttpRequest AddHeader(KeyValuePair<string, string> header)
        {
            Headers[header.Key] = header.Value;
            return this;
        }

        public ServerHttpRequest SetCredentials(IServerHttpCredentials credentials)
        {
            Credentials = credentials;
            return this;
        }

        public ServerHttpRequest SetEnsureSuccessStatusCode(bool ensureSuccessStatusCode)
        {
            EnsureSuccessStatusCode = ensureSuccessStatusCode;
            return this;
        }

        public ServerHttpRequest SetThrowExceptionOnDeserializationError(bool throwException)
        {
            ThrowExceptionOnDeserializationError = throwException;
            return this;
        }

        public ServerHttpRequest SetContent(HttpContent content)
        {
            Content = content;
            return this;
        }
    }

    public class ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers, Version serverVersion, string serverEnvironmentId)
        {
            StatusCode = statusCode;
            Headers = headers;
            ServerVersion = serverVersion;
            ServerEnvironmentId = serverEnvironmentId;
        }

        /// <summary>
        /// Reads the server headers from the response. A missing or unparsable X-Server-Version
        /// gives a null version, and only the first value of each header is used.
        /// </summary>
        internal ServerHttpResponse(HttpResponseMessage response)
            : this(response.StatusCode, response.Headers, Version.TryParse(Header(response, "X-Server-Version"), out var version) ? version : null,
                Header(response, "X-Server-Environment-Id"))
        {
        }

        public HttpStatusCode StatusCode { get; }
        public HttpResponseHeaders Headers { get; }

        /// <summary>
        /// The version the server reports, null when it reports none.
        /// </summary>
        public Version ServerVersion { get; }

        public string ServerEnvironmentId { get; }

        public ServerHttpResponse<T> WithResource<T>(T resource)
        {
            // Builds a typed response with no deserialization error, copying this response's
            // status, headers, version and environment id.
            return new ServerHttpResponse<T>(this, resource, null);
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            return response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }
    }

    public class ServerHttpResponse<T> : ServerHttpResponse
    {
        public ServerHttpResponse(ServerHttpResponse response, T resource, Exception resourceDeserializationException)
            : base(response.StatusCode, response.Headers, response.ServerVersion, response.ServerEnvironmentId)
        {
            Resource = resource;
            ResourceDeserializationException = resourceDeserializationException;
        }

        /// <summary>
        /// The body read as T; default when there was no body or it could not be read.
        /// </summary>
        public T Resource { get; }

        public Exception ResourceDeserializationException { get; }
    }

    /// <summary>
    /// Sends requests with the default headers and credentials, through the retry policy, on the
    /// HTTP client that the cache keeps for the credentials.
    /// </summary>
    public class ServerHttpClientSender : IDisposable
    {
        /// <summary>
        /// Never null: the constructor turns null into NoCredentials.Value. A null key would make
        /// the cache's Dictionary throw.
        /// </summary>
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultHeaders;
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly IServerHttpRetryPolicy _retryPolicy;
        private readonly HttpRequestSenderCache _senderCache;
        private bool _disposed;

        public ServerHttpClientSender(IServerHttpCredentials credentials, IEnumerable<KeyValuePair<string, string>> defaultHeaders,
            JsonSerializerSettings serializerSettings, IServerHttpRetryPolicy retryPolicy, HttpRequestSenderCache senderCache)
        {
            _credentials = credentials ?? NoCredentials.Value;
            // Copied into an array once, so later changes to the caller's sequence do not reach
            // requests.
            _defaultHeaders = (defaultHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToArray();
            _serializerSettings = serializerSettings;
            _retryPolicy = retryPolicy;
            _senderCache = senderCache;
        }

        public async Task<ServerHttpResponse> SendAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            // The HttpResponseMessage is disposed once its status and headers have been copied
            // into the result.
            using (var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false))
                return new ServerHttpResponse(response);
        }

        public async Task<ServerHttpResponse<T>> SendAsync<T>(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // A missing or blank body leaves Resource as default(T) with no exception.
                var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var resource = default(T);
                Exception deserializationException = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(body))
                        resource = JsonConvert.DeserializeObject<T>(body, _serializerSettings);
                }
                catch (JsonException ex) when (!request.ThrowExceptionOnDeserializationError)
                {
                    deserializationException = ex;
                }
                return new ServerHttpResponse<T>(new ServerHttpResponse(response), resource, deserializationException);
            }
        }

        /// <summary>
        /// Only marks the sender; later sends throw ObjectDisposedException. The HttpClients belong
        /// to the cache and are left as they are.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        private async Task<HttpResponseMessage> SendRequestAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ServerHttpClientSender));
            var httpClient = _senderCache.GetHttpClient(request.Credentials ?? _credentials);
            // The content is read to bytes once, so each attempt can get its own ByteArrayContent
            // with the same bytes.
            var content = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var response = await _retryPolicy.SendAsync(() =>
            {
                // A new message is built for each attempt because HttpClient does not send the
                // same HttpRequestMessage twice.
                var message = new HttpRequestMessage(request.Method, request.Url);
                // Default headers are added first and request headers after. The same name in both
                // gives two values rather than an override. A content header such as Content-Type
                // is refused here, and the refusal is ignored.
                foreach (var header in _defaultHeaders.Concat(request.Headers))
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (content != null)
                {
                    message.Content = new ByteArrayContent(content);
                    // Only the content type is carried over from the original content; its other
                    // content headers are not.
                    message.Content.Headers.ContentType = request.Content.Headers.ContentType;
                }
                return httpClient.SendAsync(message, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
            // Runs after the retries, so an error status is never resent. The response is disposed
            // before the exception with its status code is thrown.
            if (request.EnsureSuccessStatusCode && !response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new HttpStatusCodeException(response.StatusCode);
            }
            return response;
        }
    }

    /// <summary>
    /// Links found on a server, by server URL, timeline key and link relation.
    /// </summary>
    public class UrlCache
    {
        /// <summary>
        /// A ConcurrentDictionary, so adds, lookups and removals need no lock of their own.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _urls = new ConcurrentDictionary<string, string>();

        public void AddTimelineUrl(string serverUrl, string timelineKey, string rel, string url) => _urls[Key(serverUrl, timelineKey, rel)] = url;

        /// <summary>
        /// Returns null when no link is stored for the three parts.
        /// </summary>
        public string GetTimelineUrl(string serverUrl, string timelineKey, string rel) => _urls.TryGetValue(Key(serverUrl, timelineKey, rel), out var url) ? url : null;

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        public void RemoveTimelineUrl(string serverUrl, string timelineKey, string rel) => _urls.TryRemove(Key(serverUrl, timelineKey, rel), out _);

        /// <summary>
        /// Joins the parts with newlines: ("a", "b", "c") gives "a\nb\nc". A null part adds
        /// nothing, so it matches an empty string.
        /// </summary>
        private static string Key(string serverUrl, string timelineKey, string rel) => serverUrl + "\n" + timelineKey + "\n" + rel;
    }
}
