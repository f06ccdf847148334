using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ImageInfo
{
    /// <summary>
    /// Keeps a password of the settings (proxy, download server) encrypted for the current user
    /// with the framework's data protection (ProtectedData; on Windows the Data Protection API,
    /// under Mono the user's own key store), as Base64 text.
    /// </summary>
    public static class ProtectedString
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ImagePal.ProtectedString");

        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));
        }

        public static string Encrypt(SecureString text)
        {
            if (text == null || text.Length == 0) return string.Empty;
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(text);
            try
            {
                return Encrypt(Marshal.PtrToStringUni(ptr));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// The password; empty when the text is empty or was not encrypted by this user.
        /// </summary>
        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                Logger.Default.WriteLine("A protected setting could not be decrypted: {0}", ex.Message);
                return string.Empty;
            }
        }
    }
}
