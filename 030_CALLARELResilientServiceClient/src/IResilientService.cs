namespace CALLAREL.ResilientServiceClient
{
    /// <summary>
    /// Retry behaviour shared by the service clients and the actions that configure them.
    /// </summary>
    public interface IResilientService
    {
        /// <summary>Whether a failed call is tried again.</summary>
        bool ImplementRetries { get; set; }
        /// <summary>How many more times a failed call is tried.</summary>
        int Retries { get; set; }
        /// <summary>Seconds to wait before a retry.</summary>
        int RetryPause { get; set; }
        /// <summary>Whether the pause doubles after each retry.</summary>
        bool IncreaseRetryPause { get; set; }
    }
}
