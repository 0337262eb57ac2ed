/*
 * Holds one code-to-translation pair with length-limited, required text. It compares pairs by
 * value across all three properties. Its copies carry the same code and translation under a new
 * identifier.
 */
using System;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Infrastructure;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CustomAttributes.Validation;


namespace CALLAREL.CFEModel.Models
{
    public class DelimitedDataFieldCodeTranslationModel
    {
        public Guid CodeTranslationID { get; set; }

        [CriticalStringLength(10, ErrorMessage = "Code Value cannot be more than 10 characters.")]
        [CriticalRequired(ErrorMessage = "The Code Value is required.")]
        [IncludeInSearchAttribute(false, "Code Translations")]
        public string CodeValue { get; set; }

        [CriticalStringLength(64, ErrorMessage = "Translation cannot be more than 64 characters.")]
        [CriticalRequired(ErrorMessage = "The Translation is required.")]
        [IncludeInSearchAttribute(false, "Code Translations")]
        public string Translation { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is DelimitedDataFieldCodeTranslationModel)) return false;
            if (this == obj) return true;
            if (this == null || obj == null) return false;

            // This is value equality, so two separate instances with the same ID, code and
            // translation count as equal. The string comparisons are ordinal and case-sensitive.
            return CodeTranslationID == (obj as DelimitedDataFieldCodeTranslationModel).CodeTranslationID
                && CodeValue == (obj as DelimitedDataFieldCodeTranslationModel).CodeValue
                && Translation == (obj as DelimitedDataFieldCodeTranslationModel).Translation;
        }

        public override int GetHashCode()
        {
            if (this == null) return 0;
            var hash1 = CodeTranslationID.GetHashCode();
            var hash2 = CodeValue?.GetHashCode() ?? 0;
            var hash3 = Translation?.GetHashCode() ?? 0;
            // XOR of the three part hashes keeps the contract with Equals, because equal instances
            // have equal parts. A null string contributes 0.
            return hash1 ^ hash2 ^ hash3;
        }

        public DelimitedDataFieldCodeTranslationModel GetCopy()
        {
            var copy = new DelimitedDataFieldCodeTranslationModel();
            // The copy gets a fresh ID, so Equals returns false between the original and its copy
            // even when the code and translation match.
            copy.CodeTranslationID = Guid.NewGuid();
            copy.CodeValue = CodeValue;
            copy.Translation = Translation;
            return copy;
        }
    }
}
