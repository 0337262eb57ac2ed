/*
 * Validates installer dialog input: each public method reads properties from the host's
 * ISuiteExtension object, checks them, and writes "true" or "false" into a matching ".Tmp"
 * property. Every method first passes its argument through GetExtensionFromDispatch and returns
 * ERROR_SUCCESS when the check ran, or ERROR_INSTALL_FAILURE when the object was rejected. The
 * password checks share state: ValidatePassword resets Password.Confirmed.Tmp to "false", so
 * ConfirmPassword must run after it for the confirmation to read "true".
 */
using System;

namespace CALLAREL.Installer
{
    public class CustomActions
    {
        /// <summary>
        /// 1603 and 0 match the Windows error codes of the same names, and every public method
        /// returns one of them.
        /// </summary>
        private const uint ERROR_INSTALL_FAILURE = 1603;
        private const uint ERROR_SUCCESS = 0;

        /// <summary>
        /// Only a COM object (or, where there is no COM, a managed ISuiteExtension) is accepted;
        /// anything else raises ContextMarshalException, which every caller turns into
        /// ERROR_INSTALL_FAILURE.
        /// </summary>
        private static ISuiteExtension GetExtensionFromDispatch(Object pDispatch)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(pDispatch) == false && !(pDispatch is ISuiteExtension))
            {
                throw new ContextMarshalException("Invalid dispatch object passed to CLR method");
            }

            return (ISuiteExtension)pDispatch;
        }

        /// <summary>
        /// Length counts UTF-16 chars, so "abc12" (5) sets Valid.Tmp to "false" and "abc123" (6)
        /// sets it to "true".
        /// </summary>
        public uint ValidatePassword(Object pDispatch)
        {
            try
            {
                // A rejected object stops the method before any property is read or written.
                ISuiteExtension piExtension = GetExtensionFromDispatch(pDispatch);

                // Get Property values.
                string strPassword = piExtension.get_Property("CALLAREL.Admin.Password");

                // Clear Confirmed Property everytime we set the password
                piExtension.set_Property("CALLAREL.Admin.Password.Confirmed.Tmp", "false");

                // Password must be at least 6 characters long.
                if (strPassword.Length < 6)
                {
                    piExtension.set_Property("CALLAREL.Admin.Password.Valid.Tmp", "false");
                }
                else
                {
                    piExtension.set_Property("CALLAREL.Admin.Password.Valid.Tmp", "true");
                }
            }
            catch (ContextMarshalException)
            {
                return ERROR_INSTALL_FAILURE;
            }

            return ERROR_SUCCESS;
        }

        public uint ConfirmPassword(Object pDispatch)
        {
            try
            {
                ISuiteExtension piExtension = GetExtensionFromDispatch(pDispatch);

                // Get Property values.
                string pass = piExtension.get_Property("CALLAREL.Admin.Password");
                // The == comparison is ordinal and case-sensitive, so "Secret" against "secret"
                // sets Confirmed.Tmp to "false".
                string confpass = piExtension.get_Property("CALLAREL.Admin.Password.Confirm");

                // Passwords must match.
                if (pass == confpass)
                {
                    piExtension.set_Property("CALLAREL.Admin.Password.Confirmed.Tmp", "true");
                }
                else
                {
                    piExtension.set_Property("CALLAREL.Admin.Password.Confirmed.Tmp", "false");
                }
            }
            catch (ContextMarshalException)
            {
                return ERROR_INSTALL_FAILURE;
            }

            return ERROR_SUCCESS;
        }

        public uint ValidateOtherCallarelServerName(Object pDispatch)
        {
            try
            {
                ISuiteExtension piExtension = GetExtensionFromDispatch(pDispatch);

                // Get Property values.
                string strServerSetupType = piExtension.get_Property("ServerSetupType");

                // In a single-machine setup the other server name is never read and is marked
                // valid straight away.
                if(strServerSetupType.Equals("SingleMachine", 
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    piExtension.set_Property("OtherCallarelServerName.Valid.Tmp", 
                        "true");
                    return ERROR_SUCCESS;
                }

                string strCallarelServerName = piExtension
                    .get_Property("OtherCallarelServerName");

                // Both checks ignore case under the current culture: on a machine named BUILD01,
                // entering "build01" or "LOCALHOST" marks the name invalid, while any other text,
                // an empty string included, is marked valid.
                string systemMackineName = Environment.MachineName;

                // Other CALLAREL Server's name cannot be same to this machine's.
                if (strCallarelServerName.Equals(systemMackineName, 
                    StringComparison.CurrentCultureIgnoreCase) || 
                    strCallarelServerName.Equals("localhost", 
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    piExtension.set_Property("OtherCallarelServerName.Valid.Tmp", 
                        "false");
                }
                else
                {
                    piExtension.set_Property("OtherCallarelServerName.Valid.Tmp", 
                        "true");
                }
            }
            catch (ContextMarshalException)
            {
                // Only the rejection raised by GetExtensionFromDispatch is caught here; any other
                // exception propagates to the caller.
                return ERROR_INSTALL_FAILURE;
            }

            return ERROR_SUCCESS;
        }
    }
}
