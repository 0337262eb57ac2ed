/*
 * Plain data holder linking a config model ID, a property name and a validation message to a
 * HideUntil time.
 */
using System;

namespace CALLAREL.CFEModel.Models
{
    public class HideValidationWarningModel
    {
        public Guid ConfigModelID { get; set; }

        public string PropertyName { get; set; }

        public string ValidationMessage { get; set; }

        public DateTime HideUntil { get; set; }
    }
}
