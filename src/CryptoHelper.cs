/*
 * Encrypts and decrypts short strings with Windows DPAPI for the current user, adding a fixed
 * entropy array, and carries the ciphertext as Base64 text. Empty input and every failure give ""
 * in both directions, so a caller gets "" whether the value was empty or could not be processed.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace LanShareScanner
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Encrypt and Decrypt must use the same bytes. Changing them makes every stored value
        /// unreadable, and Decrypt then returns "" for each one.
        /// </summary>
        private static readonly byte[] EntropyBytes = Encoding.UTF8.GetBytes("LanShareScanner_2026_C23");

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope means only the same Windows account can unprotect the data
                // later.
                byte[] encrypted = ProtectedData.Protect(data, EntropyBytes, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch
            {
                // The password is never stored unprotected; Decrypt gives "" for it either way.
                return "";
            }
        }

        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText)) return "";
            try
            {
                byte[] data = Convert.FromBase64String(encryptedText);
                byte[] decrypted = ProtectedData.Unprotect(data, EntropyBytes, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                // A malformed Base64 string, another user's data and a mismatched entropy array
                // all end up here.
                return "";
            }
        }
    }
}
