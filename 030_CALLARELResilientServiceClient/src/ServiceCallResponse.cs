namespace CALLAREL.ResilientServiceClient
{
    /// <summary>
    /// The outcome of a service call: whether the endpoint answered with a success status, and the
    /// body it returned (or the error text when the call failed).
    /// </summary>
    public class ServiceCallResponse
    {
        public bool IsSuccess { get; set; }
        public string Content { get; set; }
    }
}
