// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity.Core), which is not served here: its
// password hash format, base64 of a 0x00 marker, a 16-byte salt and a 32-byte PBKDF2-HMAC-SHA1
// subkey of 1000 iterations, so stored hashes stay readable.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        SuccessRehashNeeded = 2,
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);

        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    public class PasswordHasher : IPasswordHasher
    {
        private const int Iterations = 1000, SaltSize = 16, SubkeySize = 32;

        public virtual string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            var output = new byte[1 + SaltSize + SubkeySize];
            using (var derive = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                Buffer.BlockCopy(derive.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(derive.GetBytes(SubkeySize), 0, output, 1 + SaltSize, SubkeySize);
            }
            return Convert.ToBase64String(output);
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null) return PasswordVerificationResult.Failed;
            if (providedPassword == null) throw new ArgumentNullException(nameof(providedPassword));
            var stored = Convert.FromBase64String(hashedPassword);
            if (stored.Length != 1 + SaltSize + SubkeySize || stored[0] != 0) return PasswordVerificationResult.Failed;
            var salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] computed;
            using (var derive = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
                computed = derive.GetBytes(SubkeySize);
            int difference = 0;
            for (int i = 0; i < SubkeySize; i++)
                difference |= computed[i] ^ stored[1 + SaltSize + i];
            return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
