/*
 * Gives out one HttpClient per credentials object and retries failed sends. The cache finds
 * clients in a dictionary under a lock and creates one on first use. Keys are compared by the
 * credentials' own equality: NoCredentials is one shared instance, and NtlmCredentials does not
 * override Equals, so each instance gets its own client. The retry policy resends when the send
 * throws HttpRequestException, waiting 200 ms between attempts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;

namespace ManicTime.Client.HttpRequestSending
{
    /// <summary>
    /// One HTTP client per credentials, so connections are reused between requests.
    /// </summary>
    public class HttpRequestSenderCache
    {
        private readonly Dictionary<IServerHttpCredentials, HttpClient> _httpClients = new Dictionary<IServerHttpCredentials, HttpClient>();

        public HttpClient GetHttpClient(IServerHttpCredentials credentials)
        {
            // Without the lock, two threads could both miss on a key, and the second Add would
            // throw on the duplicate key.
            lock (_httpClients)
            {
                if (!_httpClients.TryGetValue(credentials, out var httpClient))
                {
                    httpClient = new HttpClient(new HttpClientHandler { Credentials = credentials.Credentials });
                    _httpClients.Add(credentials, httpClient);
                }
                return httpClient;
            }
        }
    }

    public interface IServerHttpRetryPolicy
    {
        Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Sends again, up to three times in all, when no answer came back.
    /// </summary>
    public class ServerHttpRetryPolicy : IServerHttpRetryPolicy
    {
        private const int MaxAttempts = 3;
        private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(200);

        public async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, CancellationToken cancellationToken)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // A response with an error status returns normally and is not retried; only a
                    // thrown HttpRequestException leads to another attempt.
                    return await send().ConfigureAwait(false);
                }
                catch (HttpRequestException) when (attempt < MaxAttempts)
                {
                    // Cancelling during the wait throws from Task.Delay and ends the retries.
                    await Task.Delay(Delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
