using CALLAREL.CFEModel.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.TriggerActionModel
{
    // Declared here so it is found before the namespace CALLAREL.Validation.
    using Validation = CALLAREL.CustomAttributes.Validation;

    /// <summary>
    /// This action handles sending of email.
    /// </summary>
    public class EmailAction : BaseTriggerActionModel
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="EmailAction"/> class.
        /// </summary>
        public EmailAction()
        {
            // Position 3 of the shared type list identifies e-mail sending; the length limits
            // below count the whole comma-delimited list, not each address.
            TriggerActionType = ReferenceModel.Instance.TriggerActionTypes[3];
        }
        /// <summary>
        /// Gets or sets the email address or addresses 
        /// (comma-delimited) to which to send email.
        /// </summary>
        [Required(ErrorMessage = "Email 'To' address is required.")]
        [Validation.CriticalStringLength(1024,
            ErrorMessage = "Email 'To' cannot be more than 1024 characters.")]
        public string EmailTo { get; set; }
        /// <summary>
        /// Gets or sets the email subject.
        /// </summary>
        [Required(ErrorMessage = "Email 'Subject' is required.")]
        [Validation.CriticalStringLength(256,
            ErrorMessage = "Email 'Subject' cannot be more than 256 characters.")]
        public string EmailSubject { get; set; }
        /// <summary>
        /// Gets or sets the email body (no html allowed).
        /// </summary>
        [Required(ErrorMessage = "Email 'Body' is required.")]
        [Validation.CriticalStringLength(2048,
            ErrorMessage = "Email 'Body' cannot be more than 2048 characters.")]
        public string EmailBody { get; set; }
        /// <summary>
        /// Gets or sets the CC email address or addresses 
        /// (comma-delimited) to which to send email.
        /// </summary>
        [Validation.CriticalStringLength(1024, 
            ErrorMessage = "Email 'CC' cannot be more than 1024 characters.")]
        public string EmailCc { get; set; }
        /// <summary>
        /// Gets or sets the BCC email address or addresses 
        /// (comma-delimited) to which to send email.
        /// </summary>
        [Validation.CriticalStringLength(1024, 
            ErrorMessage = "Email 'BCC' cannot be more than 1024 characters.")]
        public string EmailBcc { get; set; }
        /// <summary>
        /// Gets or sets the file attachments.
        /// </summary>
        public IEnumerable<CallarelFileModel> Attachments { get; set; }
        /// <summary>
        /// Gets the definition for this email action.
        /// </summary>
        /// <returns></returns>
        public override string GetDefinition()
        {
            // Only the To list and subject are shown, so CC, BCC, the body and attachments never
            // appear in the description; a long To list gives a long definition.
            return $"Send email to {EmailTo} with subject \"{EmailSubject}\".";
        }
    }
}
