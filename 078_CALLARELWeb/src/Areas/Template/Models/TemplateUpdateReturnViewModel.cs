using CALLAREL.TemplateManagerModel.Validation;
using System;
using System.Collections.Generic;

namespace CALLAREL.Web.Areas.Template.Models
{
    public class TemplateUpdateReturnViewModel
    {
        /// <summary>
        /// If True, the template update operation succeeded.  
        /// If False, details may be populated with validation errors.  
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// Human-readable summary of any errors that occurred during validation.
        /// </summary>
        public string msg { get; set; }

        public Guid id { get; set; }

        /// <summary>
        /// May be null when the update succeeded.
        /// </summary>
        public IEnumerable<TemplateValidationError> details { get; set; }
    }
}
