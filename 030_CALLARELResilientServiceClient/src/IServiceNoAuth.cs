/*
 * Declares the GET and POST calls of a client whose endpoints need no token; it inherits the retry
 * settings, and each call yields a ServiceCallResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CALLAREL.ResilientServiceClient
{
    /// <summary>
    /// Describes a client service that calls endpoints needing no authentication token.
    /// </summary>
    public interface IServiceNoAuth : IResilientService
    {
        Task<ServiceCallResponse> CallGetServiceAsync(string serviceCallUri, Dictionary<string, string> headersToAdd);
        /// <summary>
        /// Unlike the string-URI forms, this overload takes a Uri and a cancellation token but no
        /// extra headers.
        /// </summary>
        Task<ServiceCallResponse> CallPostServiceAsync(Uri serviceCallUri, string dataToPost, CancellationToken cancellationToken);
        Task<ServiceCallResponse> CallPostServiceAsync(string serviceCallUri, string dataToPost, Dictionary<string, string> headersToAdd);
    }
}
