/*
 * Validates that a property is at least the value of another property on the same object, looked
 * up by name through reflection. Only DateTime, the integer types int, short and long, and strings
 * are compared; a null on either side, a mismatched pair of types or any other type passes. An
 * unknown property name yields an error result instead of an exception.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.CustomAttributes.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class GreaterThanOrEqualToAttribute : ValidationAttribute
    {
        private const string DefaultErrorMessage = "{0} must be greater than or equal to {1}.";

        public GreaterThanOrEqualToAttribute(string otherPropertyName)
            : base("{0} must be greater than or equal to {1}.")
        {
            // Null or empty names are rejected at construction, and the setter is private, so
            // OtherPropertyName always holds a non-empty name.
            if (string.IsNullOrEmpty(otherPropertyName))
            {
                throw new ArgumentNullException("otherProperty");
            }

            OtherPropertyName = otherPropertyName;
        }

        public string OtherPropertyName { get; private set; }

        public override string FormatErrorMessage(string name)
        {
            // {1} is the raw property name, not a display name, e.g. "End must be greater than or
            // equal to Start."
            return string.Format(ErrorMessageString, name, OtherPropertyName);
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        { 
            // GetProperty with only a name finds public properties, so a non-public comparison
            // target counts as unknown.
            var otherProperty = validationContext.ObjectInstance.GetType().GetProperty(OtherPropertyName);
            var memberNames = new[] { validationContext.MemberName };

            // checking if properties do not equal null
            if (otherProperty == null)
            {
                return new ValidationResult(string.Format("Unknown property {0}.", OtherPropertyName),  memberNames);
            }

            // The other value is read from the same instance being validated, at validation time.
            var valueToCompare = otherProperty.GetValue(validationContext.ObjectInstance, null);

            if ((value == null) || (valueToCompare == null))
            {
                return ValidationResult.Success;
            }

            if (value is DateTime)
            {
                if (!(valueToCompare is DateTime))
                {
                    return ValidationResult.Success;
                }

                // Both sides are converted to UTC, so values with a different Kind are compared on
                // one timeline.
                return ((DateTime)value).ToUniversalTime() >= ((DateTime)valueToCompare).ToUniversalTime()
                    ? ValidationResult.Success : new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
            }

            if ((value is int) || (value is short) || (value is long))
            {
                if ((!(valueToCompare is int)) && (!(valueToCompare is short)) && (!(valueToCompare is long)))
                {
                    return ValidationResult.Success;
                }

                // int, short and long are widened to long so mixed types compare, e.g. a short 5
                // against an int 7 fails because 5 is less than 7.
                long primaryValue = 0;
                if (value is int)
                {
                    primaryValue = (int)value;
                }
                else if (value is short)
                {
                    primaryValue = (short)value;
                }
                else
                {
                    primaryValue = (long)value;
                }

                long comparedValue = 0;
                if (valueToCompare is int)
                {
                    comparedValue = (int)valueToCompare;
                }
                else if (valueToCompare is short)
                {
                    comparedValue = (short)valueToCompare;
                }
                else
                {
                    comparedValue = (long)valueToCompare;
                }

                return primaryValue >= comparedValue
                    ? ValidationResult.Success : new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
            }

            if (value is string)
            {
                if (!(valueToCompare is string))
                {
                    return ValidationResult.Success;
                }

                // Culture-sensitive ordering, so "b" against "a" passes while "a" against "b"
                // fails; equal strings pass.
                return string.Compare((string)value, (string)valueToCompare, StringComparison.CurrentCulture) >= 0
                    ? ValidationResult.Success : new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
            }

            // For ALL other types
            return ValidationResult.Success;
        }
    }
}
