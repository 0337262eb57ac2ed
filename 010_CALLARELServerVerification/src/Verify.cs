/*
 * Reports whether a machine or site is registered as a CALLAREL server, reading the
 * "validCallarelServer" configuration section afresh on each call. Both checks throw
 * ConfigSectionMissingException instead of returning false when the section cannot be read.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using CALLAREL.CustomConfiguration;
using CALLAREL.Exceptions;

namespace CALLAREL.ServerVerification
{
    public class Verify
    {
        public static bool IsRegisteredDeployedCallarelServer(string machineName)
        {
            // The "as" cast gives null for a missing section or one of another type, so both cases
            // throw.
            var section = ConfigurationManager.GetSection("validCallarelServer") as ValidCallarelServerSection;
            if (section == null)
            {
                throw new ConfigSectionMissingException("Required configuration section \"validCallarelServer\" not found, cannot determine if machine is a registered deployed CALLAREL server.");
            }
            // A non-null entry for this machine name counts as registered.
            return section.DeployedServers[machineName] != null;
        }

        public static bool IsRegisteredCallarelShoreServer(string siteName)
        {
            var section = ConfigurationManager.GetSection("validCallarelServer") as ValidCallarelServerSection;
            if (section == null)
            {
                throw new ConfigSectionMissingException("Required configuration section \"validCallarelServer\" not found, cannot determine if machine is a registered CALLAREL Shore server.");
            }
            // Only one shore server name is held, compared ordinally ignoring case, so "SITE1"
            // matches "site1".
            return String.Equals(siteName, section.ShoreServer, StringComparison.OrdinalIgnoreCase);
        }
    }
}
