/*
 * Sends GET and POST requests to endpoints that need no token, using clients from the injected
 * IHttpClientFactory, and funnels all three public calls into callAsync. callAsync builds a fresh
 * request for each attempt. It turns the HTTP result, or an HttpRequestException, into a
 * ServiceCallResponse. When retries are on, it waits and tries again until a call succeeds or the
 * retry count runs out. Retries and RetryPause are read once at the start of each call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace CALLAREL.ResilientServiceClient
{
    /// <summary>
    /// Calls endpoints needing no authentication token over HTTP, retrying failed calls as the
    /// <see cref="IResilientService"/> settings say.
    /// </summary>
    public class ServiceNoAuth : IServiceNoAuth
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IHttpClientFactory _httpClientFactory;

        public ServiceNoAuth(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public bool ImplementRetries { get; set; }
        public int Retries { get; set; }
        public int RetryPause { get; set; }
        public bool IncreaseRetryPause { get; set; }

        public Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, Dictionary<string, string> headersToAdd)
            => callAsync(() => new HttpRequestMessage(HttpMethod.Get, serviceCallUri), headersToAdd, CancellationToken.None);

        public Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, CancellationToken cancellationToken)
            => callAsync(() => postRequest(serviceCallUri, dataToPost), null, cancellationToken);

        /// <summary>
        /// Unlike the Uri overload, this one adds headers but cannot be cancelled. A malformed
        /// string makes new Uri throw UriFormatException inside the returned task, and that
        /// exception is not retried.
        /// </summary>
        public Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, Dictionary<string, string> headersToAdd)
            => callAsync(() => postRequest(new Uri(serviceCallUri), dataToPost), headersToAdd, CancellationToken.None);

        private static HttpRequestMessage postRequest(Uri uri, string dataToPost)
            => new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(dataToPost ?? "", Encoding.UTF8, "application/json") };

        private async Task<ServiceCallResponse> callAsync(Func<HttpRequestMessage> createRequest, Dictionary<string, string> headersToAdd, CancellationToken cancellationToken)
        {
            // Retries 3 allows up to four attempts. With ImplementRetries off or a negative count,
            // only one attempt is made.
            int attemptsLeft = ImplementRetries ? Math.Max(0, Retries) : 0;
            int pause = Math.Max(0, RetryPause);
            while (true)
            {
                ServiceCallResponse response;
                try
                {
                    // An HttpRequestMessage cannot be sent twice, so the factory builds a new one
                    // for every attempt.
                    using (var request = createRequest())
                    {
                        if (headersToAdd != null)
                            foreach (var header in headersToAdd)
                                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        using (var result = await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            response = new ServiceCallResponse
                            {
                                IsSuccess = result.IsSuccessStatusCode,
                                Content = result.Content == null ? null : await result.Content.ReadAsStringAsync().ConfigureAwait(false)
                            };
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    response = new ServiceCallResponse { IsSuccess = false, Content = ex.Message };
                }

                if (response.IsSuccess || attemptsLeft-- <= 0)
                    return response;

                _logger.Warn($"Service call failed ({response.Content}); retrying in {pause} s.");
                // A cancelled token ends the wait with TaskCanceledException rather than returning
                // a response. With RetryPause 5 and doubling on, the waits are 5, 10 and then 20
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(pause), cancellationToken).ConfigureAwait(false);
                if (IncreaseRetryPause)
                    pause *= 2;
            }
        }
    }
}
