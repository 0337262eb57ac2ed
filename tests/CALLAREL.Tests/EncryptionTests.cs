/*
 * Checks that EncryptionManager round-trips a SecureString: the cipher text is not null, does not
 * contain the plain text, and decrypts back to it.
 */
using System.Security;
using RENVARIA.Common.Encryption;
using Xunit;

namespace CALLAREL.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptedSecretDecryptsToTheSameText()
        {
            var secret = new SecureString();
            foreach (var c in "smtp-p@ss") secret.AppendChar(c);

            var cipher = EncryptionManager.EncryptString(secret);

            Assert.NotNull(cipher);
            Assert.DoesNotContain("smtp-p@ss", cipher);
            Assert.Equal("smtp-p@ss", EncryptionManager.DecryptString(cipher).ConvertToInsecureString());
        }
    }
}
