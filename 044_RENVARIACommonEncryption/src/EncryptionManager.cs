/*
 * Wraps Windows DPAPI (ProtectedData) so a SecureString can be stored as Base64 ciphertext and
 * recovered later, with helpers that convert between string and SecureString and make random
 * passwords and entropy. Encryption unwraps the secret to a plain string, encodes it as UTF-16,
 * protects it with a scope and entropy, then Base64-encodes it, and decryption reverses those
 * steps. Both directions must use the same scope and entropy bytes. Errors are logged and returned
 * as null or empty values rather than thrown.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using NLog;

namespace RENVARIA.Common.Encryption
{
	public static class EncryptionManager
	{
		static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used whenever a caller passes no entropy; data protected with it can only be unprotected
        /// by again omitting entropy or passing these same bytes.
        /// </summary>
        static byte[] _defaultEntropy = System.Text.Encoding.Unicode.GetBytes("Salt Is Not A Password");

        public static string EncryptString(System.Security.SecureString input)
        {
            // LocalMachine scope lets any account on the same machine unprotect the result, not
            // only the encrypting user.
            return EncryptString(input, DataProtectionScope.LocalMachine);
        }

        public static string EncryptString(System.Security.SecureString input, DataProtectionScope scope, byte[] entropy = null)
        {
            if (entropy == null) entropy = _defaultEntropy;

            try
            {
                byte[] encryptedData = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.Unicode.GetBytes(input.ConvertToInsecureString()),
                    entropy,
                    scope);
                return Convert.ToBase64String(encryptedData);
            }
            catch(Exception e)
            {
                _logger.Error("Error encrypting string!", e);
                // Callers must check for null, since failures such as a null input end here
                // instead of throwing.
                return null;
            }
        }

        public static SecureString DecryptString(string encryptedData)
        {
            return DecryptString(encryptedData, DataProtectionScope.LocalMachine);
        }

        public static SecureString DecryptString(string encryptedData, DataProtectionScope scope, byte[] entropy = null)
        {
            if (entropy == null) entropy = _defaultEntropy;

            try
            {
                byte[] decryptedData = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    scope);
                // Read back as UTF-16 to match the Unicode encoding used in EncryptString.
                return ConvertToSecureString(System.Text.Encoding.Unicode.GetString(decryptedData));
            }
            catch(Exception e)
            {
                _logger.Error("Error decrypting string!", e);
                // Malformed Base64 or mismatched entropy ends here, so a failed decryption looks
                // like an empty secret rather than null.
                return new System.Security.SecureString();
            }
        }

        public static SecureString ConvertToSecureString(this string input)
        {
            try
            {
                SecureString secureString = new SecureString();
                foreach (char c in input)
                {
                    secureString.AppendChar(c);
                }
                // Read-only so holders cannot append to the secret; a null input throws in the
                // loop and is caught below, returning null.
                secureString.MakeReadOnly();
                return secureString;
            }
            catch (Exception e)
            {
                _logger.Error("Error converting to secure string!", e);
                return null;
            }
        }

        public static string ConvertToInsecureString(this SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            catch (Exception e)
            {
                _logger.Error("Error converting to insecure string!", e);
            }
            finally
            {
                // Zeroes the unmanaged BSTR copy before freeing it, so the plaintext does not stay
                // there; the returned managed string is not cleared.
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        public static SecureString CreateRandomPassword(int PasswordLength = 16)
        {
            try
            {
                // 71 characters: 13 symbols, lower case without l, upper case without I, and
                // digits 2 to 9.
                String AllowedChars = "~!@#$%^&*()_+abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ23456789";
                Byte[] randomBytes = new Byte[PasswordLength];
                System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
                rng.GetBytes(randomBytes);

                char[] chars = new char[PasswordLength];
                int allowedCharCount = AllowedChars.Length;
                for (int i = 0; i < PasswordLength; i++)
                {
                    // Each random byte (0 to 255) is taken modulo 71; byte 200 gives 200 % 71 =
                    // 58, the letter V.
                    chars[i] = AllowedChars[(int)randomBytes[i] % allowedCharCount];
                }
                return ConvertToSecureString(new string(chars));
            }
            catch(Exception e)
            {
                _logger.Error("Error creating random password!", e);
                return null;
            }
        }

        public static Byte[] CreateRandomEntropy()
        {
            try
            {
                // Meant as the entropy argument of EncryptString and DecryptString; the caller
                // must keep these bytes, because decryption needs the same ones.
                Byte[] entropy = new Byte[16];
                System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
                rng.GetBytes(entropy);
                return entropy;
            }
            catch (Exception e)
            {
                _logger.Error("Error creating random entropy!", e);
                return null;
            }
        }
    }
}
