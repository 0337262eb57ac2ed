using CALLAREL.CFEModel.Models;
using System.ComponentModel.DataAnnotations;
using CustomAttributes = CALLAREL.CustomAttributes;
using ResilientServiceClient = CALLAREL.ResilientServiceClient;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action makes ivoke a GET or POST on a
    /// uri, which may have query strings attached.  
    /// </summary>
    public class RestApiAction : BaseTriggerActionModel, ResilientServiceClient.IResilientService
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="RestApiAction"/> class.
        /// </summary>
        public RestApiAction()
        {
            // Position 6 of the shared type list identifies the REST call, and the defaults below
            // apply only when retries are switched on.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[6];
            // Retries stay off by default, so the retry values below only take effect once a user
            // enables them.
            ImplementRetries = false;
            Retries = 5;
            // When IncreaseRetryPause grows the pause exponentially from this value, five retries
            // make the final wait far longer than the first.
            RetryPause = 2;
            IncreaseRetryPause = true;
        }
        /// <summary>
        /// Gets or sets a value indicating whether the
        /// HTTP method is POST rather than a GET.
        /// </summary>
        public bool IsPOST { get; set; }
        /// <summary>
        /// Gets or sets the URL, which may contain
        /// query parameters.
        /// </summary>
        [Required(ErrorMessage = "'URL' is required.")]
        [CustomAttributes.Validation.CriticalStringLength(256,
            ErrorMessage = "'URL' cannot be more than 256 characters.")]
        public string URL { get; set; }
        /// <summary>
        /// Gets or sets the data that will be passed to the destination if
        /// a post has been selected as well as the url.
        /// </summary>
        [Display(Name = "Data to POST")]
        [CustomAttributes.Validation.CriticalStringLength(256,
           ErrorMessage = "'Data to POST' cannot be more than 256 characters.")]
        public string DataToPost { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether call retries are 
        /// to be implemented.
        /// </summary>
        public bool ImplementRetries { get; set; }
        /// <summary>
        /// Gets or sets the number of retries to attempt.
        /// </summary>
        public int Retries { get; set; }
        /// <summary>
        /// Gets or sets the interval between retries.
        /// </summary>
        public int RetryPause { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to 
        /// exponentially increase the pause 
        /// between retries.
        /// </summary>
        public bool IncreaseRetryPause { get; set; }

        /// <summary>
        /// Gets the definition for this Rest API action.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // A null URL still yields text here, as an empty part after the verb; the Required
            // rule catches it only at validation.
            string verb = IsPOST ? "POST" : "GET";
            // DataToPost is left out, so a GET and a POST to the same URL differ only by the verb.
            return $"{verb} {URL}";
        }
    }
}
