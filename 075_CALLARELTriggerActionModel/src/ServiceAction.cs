using CALLAREL.CFEModel.Models;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    /// <summary>
    /// This action handles start and stop of 
    /// windows services
    /// </summary>
    public class ServiceAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="ServiceAction"/> class.
        /// </summary>
        public ServiceAction()
        {
            // Position 1 of the shared type list identifies Windows service control.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[1];
            // The default wait is 30000 milliseconds, which is 30 seconds; there is no lower
            // bound, so zero or a negative value is accepted as it stands.
            Timeout = 30000;
        }
        /// <summary>
        /// Gets or sets a value indicating whether to start
        /// or stop the service.
        /// </summary>
        public bool IsServiceStart { get; set; }
        /// <summary>
        /// Gets or sets the name of the service to
        /// manipulate.
        /// </summary>
        [Required(ErrorMessage = "'Service' is required.")]
        public string ServiceName { get; set; }
        /// <summary>
        /// Gets or sets the time in milliseconds to wait
        /// before deciding that the service will not 
        /// respond. 
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Gets the definition for the start or stop
        /// event.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // IsServiceStart defaults to false, so an unset service action describes a stop.
            string startOrStop = IsServiceStart ? "Start" : "Stop";
            // ServiceName is required, but this method does not check it, so before validation a
            // null name leaves the description ending in a blank.
            return $"{startOrStop} windows service {ServiceName}";
        }
    }
}
