/*
 * Calls the installer's CustomActions with a PropertyBag that implements ISuiteExtension, then
 * reads the .Tmp flag properties that each action writes back as "true" or "false". Each action
 * returns 0 after it has set its flag. Given an object that does not implement the interface, an
 * action returns 1603, the Windows Installer fatal-error code.
 */
using System;
using System.Collections.Generic;
using CALLAREL.Installer;
using Xunit;

namespace CALLAREL.Tests.Infra
{
    /// <summary>
    /// The installer engine's part: a property bag handed to the custom actions as the engine hands
    /// its dispatch object.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Only the property methods keep state. The attribute, log and string methods return the
        /// simplest answers possible.
        /// </summary>
        private class PropertyBag : ISuiteExtension
        {
            public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
            public string get_Attribute(string bstrName) => null;
            public void LogInfo(string bstr) { }
            /// <summary>
            /// A property that was never set reads as an empty string, not null.
            /// </summary>
            public string get_Property(string bstrName) => Properties.TryGetValue(bstrName, out var v) ? v : "";
            public void set_Property(string bstrName, string bstrValue) => Properties[bstrName] = bstrValue;
            public string FormatProperty(string bstrValue) => bstrValue;
            public string ResolveString(string bstrStringId) => bstrStringId;
        }

        [Fact]
        public void CustomActionsSetTheWizardFlagsFromTheProperties()
        {
            var actions = new CustomActions();
            var bag = new PropertyBag();
            bag.set_Property("CALLAREL.Admin.Password", "abc12");
            bag.set_Property("CALLAREL.Admin.Password.Confirm", "abc12");
            bag.set_Property("ServerSetupType", "MultiMachine");
            bag.set_Property("OtherCallarelServerName", Environment.MachineName.ToLower());

            // The five-character password is flagged invalid, and the six-character one set later
            // is flagged valid.
            Assert.Equal(0u, actions.ValidatePassword(bag));
            Assert.Equal("false", bag.Properties["CALLAREL.Admin.Password.Valid.Tmp"]);
            Assert.Equal(0u, actions.ConfirmPassword(bag));
            // The password and its confirmation are equal here, so the confirmed flag is "true".
            Assert.Equal("true", bag.Properties["CALLAREL.Admin.Password.Confirmed.Tmp"]);
            Assert.Equal(0u, actions.ValidateOtherCallarelServerName(bag));
            // A server name equal to this machine's own lowercased name is flagged invalid.
            Assert.Equal("false", bag.Properties["OtherCallarelServerName.Valid.Tmp"]);

            bag.set_Property("CALLAREL.Admin.Password", "abc123");
            actions.ValidatePassword(bag);
            Assert.Equal("true", bag.Properties["CALLAREL.Admin.Password.Valid.Tmp"]);
            // ValidatePassword alone turns the confirmed flag back to "false", so a changed
            // password must be confirmed again.
            Assert.Equal("false", bag.Properties["CALLAREL.Admin.Password.Confirmed.Tmp"]);
            bag.set_Property("OtherCallarelServerName", "shore-server");
            actions.ValidateOtherCallarelServerName(bag);
            // A name that differs from this machine's name is accepted.
            Assert.Equal("true", bag.Properties["OtherCallarelServerName.Valid.Tmp"]);

            // An argument that does not implement ISuiteExtension yields 1603.
            Assert.Equal(1603u, actions.ValidatePassword(new object()));
        }
    }
}
