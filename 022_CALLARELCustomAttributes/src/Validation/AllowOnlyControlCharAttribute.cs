/*
 * Validates a string property by first stripping tokens that name a ControlCharacters value in
 * angle brackets, by number or by name, then passing the rest to StringValidator. On failure it
 * stores an HTML-encoded excerpt in _illegalText, which FormatErrorMessage reads, so the message
 * is complete only after validateUserEnteredText has run. It also reports the error by reflection
 * to an AddError method on the validated object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using CALLAREL.Common.Enums;
using CALLAREL.Validation;

namespace CALLAREL.CustomAttributes.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class AllowOnlyControlCharAttribute : ValidationAttribute
    {
        private const string DefaultErrorMessage = "HTML or other potentially dangerous characters are included in the {0} value!  Illegal text:  {1}.";
        string _propertyFriendlyName;
        string _illegalText;

        /// <summary>
        /// Maps each ControlCharacters value to its name; filled once in the constructor and read
        /// by removeControlChars.
        /// </summary>
        private readonly Dictionary<int, string> _controlChars;

        public AllowOnlyControlCharAttribute(string propertyFriendlyName)
            : base(DefaultErrorMessage)
        {
            _propertyFriendlyName = propertyFriendlyName;

            _controlChars = new Dictionary<int, string>();
            foreach (ControlCharacters cc in Enum.GetValues(typeof(ControlCharacters)))
            {
                _controlChars.Add((int)cc, Enum.GetName(typeof(ControlCharacters), cc));
            }

        }

        public override string FormatErrorMessage(string name)
        {
            // {0} is the given name and {1} the last stored excerpt, which is null until a failed
            // check sets it.
            return string.Format(ErrorMessageString, name, _illegalText);
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            var stringValue = (string)value;
            var memberNames = new[] {validationContext.MemberName};

            if (stringValue.Length == 0)
            {
                return ValidationResult.Success;
            }  

            return validateUserEnteredText((string)value, validationContext.MemberName, _propertyFriendlyName, validationContext)
                ? ValidationResult.Success
                : new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
        }

        private bool validateUserEnteredText(string value, string propertyName, string propertyFriendlyName, ValidationContext validationContext)
        {
            if (string.IsNullOrEmpty(value)) return true;

            // Tokens are removed before the check so they are not flagged, and the returned
            // position indexes this stripped text, which is why the excerpt is cut from it.
            removeControlChars(ref value);

            var stringValidator = new StringValidator();
            var illegalCharStartingPos = 0;
            var finalResult = stringValidator.IsValidString(value, out illegalCharStartingPos);

            if (finalResult) return true;

            // Get Illegal Text Only (max of 20 char at a time)
            var displayValue = "";
            // Example: in a 30-character string, a start of 5 gives 20 characters plus " ..."; a
            // start of 15 gives the last 15 characters with no suffix.
            if (illegalCharStartingPos + 20 > value.Length)
            {
                displayValue = value.Substring(illegalCharStartingPos);
            }
            else
            {
                displayValue = value.Substring(illegalCharStartingPos, 20) + " ...";
            }

            _illegalText = HttpUtility.HtmlEncode(displayValue);

            // Now add the error to Base Object
            var baseObject = validationContext.ObjectInstance;
            var theType = baseObject.GetType();
            // The validated object must expose a public AddError(string, string, string, bool); it
            // gets the property name, the formatted message, the friendly name and true.
            var mi = theType.GetMethod("AddError", new Type[] { typeof(string), typeof(string), typeof(string), typeof(bool) });
            var result = mi.Invoke(baseObject, new object[] { propertyName, FormatErrorMessage(propertyName), propertyFriendlyName, true });

            return false;
        }

        private void removeControlChars(ref string value)
        {
            foreach (var cc in _controlChars)
            {
                // A member named Foo with value 9 removes both "<9>" and "<Foo>"; Replace matches
                // case-sensitively.
                value = value.Replace("<" + cc.Key + ">", "");
                value = value.Replace("<" + cc.Value + ">", "");
            }
        }
    }
}
