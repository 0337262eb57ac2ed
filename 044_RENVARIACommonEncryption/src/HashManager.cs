/*
 * Hashes SecureString contents to Base64, either SHA-256 of the UTF-8 text or SHA-1 of the text
 * with a 4-byte integer salt appended, and gives hex SHA-1 digests of streams and files. Each
 * validate method recomputes the hash from the candidate secret and compares strings. A stored
 * salted hash is only checkable if the int salt used to make it, such as one from
 * CreateRandomSalt, is kept with it.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace RENVARIA.Common.Encryption
{
    public static class HashManager
    {
        #region Salted Hash Methods

        public static bool ValidateSaltedHashString(SecureString sensitiveString, int salt, string saltedHash)
        {
            // The salt must be the exact int used when the stored hash was made; the Base64
            // strings are compared ordinally.
            if (sensitiveString.ComputeSaltedHash(salt) ==
                saltedHash)
                return true;
            return false;
        }

        public static string ComputeSaltedHash(this SecureString sensitiveString, int salt)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            byte[] data = encoder.GetBytes(sensitiveString.ConvertToInsecureString());
            // Filled big-endian below: salt 0x01020304 becomes 01 02 03 04, and -1 becomes FF FF
            // FF FF.
            byte[] saltBytes = new byte[4];

            //Create the 4 bytes in order to add the salt
            saltBytes[0] = (byte)(salt >> 24);
            saltBytes[1] = (byte)(salt >> 16);
            saltBytes[2] = (byte)(salt >> 8);
            saltBytes[3] = (byte)salt;

            //Add the salt bytes to the back of the string
            byte[] saltedBytes = new byte[data.Length + saltBytes.Length];
            // Text bytes come first, then salt: for "ab" the hashed input is 61 62 followed by the
            // four salt bytes.
            System.Array.Copy(data, 0, saltedBytes, 0, data.Length);
            System.Array.Copy(saltBytes, 0, saltedBytes, data.Length, saltBytes.Length);
            
            //Compute the hash
            byte[] result;
            using (var sha = SHA1.Create())
            {
                result = sha.ComputeHash(saltedBytes);
            }
            return Convert.ToBase64String(result);
        }
        
        #endregion

        #region Hash Methods

        public static bool ValidateHashedString(SecureString sensitiveString, string hashedVersion)
        {
            string generatedHash = sensitiveString.ComputeHash();
            return generatedHash == hashedVersion;
        }

        public static string ComputeHash(this SecureString sensitiveString)
        {
            var data = Encoding.UTF8.GetBytes(sensitiveString.ConvertToInsecureString());
            // Unsalted, so equal secrets always give the same 44-character Base64 result.
            data = new SHA256Managed().ComputeHash(data);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// SHA-1 of the stream's remaining bytes as 40 lower-case hex digits (the form
        /// ReferenceModel.GetSha1Hash gives for a byte array).
        /// </summary>
        public static string GetSha1Hash(Stream stream)
        {
            using (var sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }

        public static string GetSha1Hash(string filePath)
        {
            // The file is closed once hashing ends, even if hashing throws.
            using (var stream = File.OpenRead(filePath))
            {
                return GetSha1Hash(stream);
            }
        }

        #endregion

        #region Miscellaneous

        public static int CreateRandomSalt()
        {
            byte[] shaker = new byte[4];
            System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            rng.GetBytes(shaker);
            // Rebuilds the bytes big-endian, in the order ComputeSaltedHash writes them; a first
            // byte of 128 or more makes the int negative, which that method accepts.
            return (shaker[0] << 24) + (shaker[1] << 16) + (shaker[2] << 8) + shaker[3];
        }

        #endregion
    }
}
