/*
 * Validates a string property as a dotted IP address: fewer than seven characters or other than
 * exactly three dots fails, otherwise IPAddress.TryParse decides. Each call stores the value in
 * _ipAddressValue for FormatErrorMessage to include.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace CALLAREL.CustomAttributes.Validation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class IPAddressStringAttribute : ValidationAttribute
    {
        private const string DefaultErrorMessage = "The value {0} in {1} is not a valid IP Address.";
        private string _ipAddressValue;

        public IPAddressStringAttribute() : base(DefaultErrorMessage)
        {

        }

        public override string FormatErrorMessage(string name)
        {
            // The value comes first, e.g. "The value 10.0.1 in Server is not a valid IP Address."
            return string.Format(ErrorMessageString, _ipAddressValue, name);
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return System.ComponentModel.DataAnnotations.ValidationResult.Success;
            }

            // A non-string value throws InvalidCastException here.
            _ipAddressValue = (string)value;
            var memberNames = new[] { validationContext.MemberName };

            if (_ipAddressValue.Length < 7) // We can have a shortest IP like 8.8.8.8 (minimum 7 chars)
            {
                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
            }

            // IP Address should have three '.' separators in them (8.8.8.8)
            var valueWithoutSeparator = _ipAddressValue.Replace(".", "");
            if (!(_ipAddressValue.Length - valueWithoutSeparator.Length == 3))
            {
                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
            }

            IPAddress ipAddress;
            return IPAddress.TryParse(_ipAddressValue, out ipAddress)
                ? System.ComponentModel.DataAnnotations.ValidationResult.Success
                : new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
        }
    }
}
