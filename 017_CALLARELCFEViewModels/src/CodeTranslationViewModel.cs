namespace CALLAREL.CFEViewModels
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// A simple record containing a single value translation for a DataFieldDefinition.
    /// When a 'code' value from a device reading matches CodeValue, Translation will be used for display.
    /// </summary>
    public class CodeTranslationViewModel
    {
        /// <summary>Gets or sets the unique identifier for this instance.</summary>
        [Required]
        public Guid CodeTranslationID { get; set; }

        /// <summary>Gets or sets the raw value from a device.</summary>
        [Required]
        public string CodeValue { get; set; }

        /// <summary>Gets or sets the text translation that should correspond to CodeValue.</summary>
        [Required]
        public string Translation { get; set; }

        /// <summary> Gets or sets the CodeTranslation parent ID. </summary>
        [Required]
        public Guid ParentID { get; set; }
    }
}
