/*
 * Checks that Verify matches deployed and shore server names regardless of case, and that a name
 * accepted as a deployed server is not accepted as a shore server.
 */
using CALLAREL.ServerVerification;
using Xunit;

namespace CALLAREL.Tests
{
    public class ServerVerificationTests
    {
        [Fact]
        public void RegisteredServersAreFoundInTheConfigSectionIgnoringCase()
        {
            Assert.True(Verify.IsRegisteredDeployedCallarelServer("ship-one"));
            Assert.True(Verify.IsRegisteredDeployedCallarelServer("SHIP-TWO"));
            // ship-three is expected to be missing from the registered deployed servers.
            Assert.False(Verify.IsRegisteredDeployedCallarelServer("ship-three"));
            Assert.True(Verify.IsRegisteredCallarelShoreServer("SHORE"));
            Assert.False(Verify.IsRegisteredCallarelShoreServer("ship-one"));
        }
    }
}
