using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.ResilientServiceClient
{
    /// <summary>
    /// Describes a OAuth based client service
    /// </summary>
    public interface IServiceOAuth : IResilientService
    {
        /// <summary>
        /// The base service URI that will be used for the OAuth call
        /// </summary>
        Uri ServiceBaseUri { get; set; }

        /// <summary>
        /// A configurable time out value to use for service requests
        /// </summary>
        TimeSpan Timeout { get; set; }

        /// <summary>
        /// Obtain an OAuth authentication token
        /// </summary>
        /// <param name="serviceBaseUri">The base service URI for the token service</param>
        /// <param name="userName">The user name to use for the OAuth token service</param>
        /// <param name="password">The password to use for the OAuth token service</param>
        Task<string> GetOAuthTokenAsync(Uri serviceBaseUri, string userName, string password);

        /// <summary>
        /// Obtain an OAuth authentication token
        /// </summary>
        /// <param name="serviceBaseUri">The base service URI for the token service</param>
        /// <param name="userName">The user name to use for the OAuth token service</param>
        /// <param name="password">The password to use for the OAuth token service</param>
        Task<string> GetOAuthTokenAsync(string serviceBaseUri, string userName, string password);

        /// <summary>
        /// Obtain an OAuth authentication token
        /// </summary>
        /// <param name="userName">The user name to use for the OAuth token service</param>
        /// <param name="password">The password to use for the OAuth token service</param>
        Task<string> GetOAuthTokenAsync(string userName, string password);

        /// <summary>
        /// Execute a service call using HTTP verb GET
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="token">The access token</param>
        Task<ServiceCallResponse> CallGetServiceAsync(Uri serviceCallUri, string token);

        /// <summary>
        /// Execute a service call using HTTP verb GET
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="token">The access token</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, string token, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb GET
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="token">The access token</param>
        Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, string token);

        /// <summary>
        /// Execute a service call using HTTP verb GET
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="token">The access token</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallGetServiceAsync(Uri serviceCallUri, string token, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb GET, adding a key/value collection of extra
        /// headers to the call. Because the headers come as a Dictionary, each header name can
        /// appear only once, so a header that needs several values cannot be passed twice this way.
        /// </summary>
        Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, string token, Dictionary<string, string> headersToAdd);

        /// <summary>
        /// Execute a service call using HTTP verb GET, adding extra headers, with a cancellation
        /// token so the caller can cancel the service request. The token is passed apart from the
        /// access token; the two are different things and should not be swapped.
        /// </summary>
        Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, string token, Dictionary<string, string> headersToAdd, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb GET against a Uri, adding a key/value collection
        /// of extra headers. This is the Uri form of the string overload above. Keep both forms in
        /// step when the contract changes, since callers may use either one.
        /// </summary>
        Task<ServiceCallResponse> CallGetServiceAsync(Uri serviceCallUri, string token, Dictionary<string, string> headersToAdd);

        /// <summary>
        /// Execute a service call using HTTP verb GET against a Uri, with extra headers and a
        /// cancellation token. This is the only GET overload taking both a Uri and headers that
        /// also lets the caller cancel the request. It pairs with the POST overload of the same
        /// shape, apart from the data to post. The interface sets no rule for a null or empty
        /// headersToAdd, so callers should not assume either is accepted.
        /// </summary>
        Task<ServiceCallResponse> CallGetServiceAsync(Uri serviceCallUri, string token, Dictionary<string, string> headersToAdd, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, string token);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, string token, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, string token);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, string token, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="headersToAdd">Key/Value collection of additional headers to add to the service call</param>
        Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, string token, Dictionary<string, string> headersToAdd);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="headersToAdd">Key/Value collection of additional headers to add to the service call</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, string token, Dictionary<string, string> headersToAdd, CancellationToken cancellationToken);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="headersToAdd">Key/Value collection of additional headers to add to the service call</param>
        Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, string token, Dictionary<string, string> headersToAdd);

        /// <summary>
        /// Execute a service call using HTTP verb POST
        /// </summary>
        /// <param name="serviceCallUri">The service call URI</param>
        /// <param name="dataToPost">The data to post to the endpoint</param>
        /// <param name="token">The access token</param>
        /// <param name="headersToAdd">Key/Value collection of additional headers to add to the service call</param>
        /// <param name="cancellationToken">Cancellation token enabling you to cancel the service request</param>
        Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, string token, Dictionary<string, string> headersToAdd, CancellationToken cancellationToken);
    }
}
