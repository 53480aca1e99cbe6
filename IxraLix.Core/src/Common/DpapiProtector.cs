/*
 * Turns secrets into storable strings of the form prefix plus Base64. On Windows the bytes are
 * encrypted with DPAPI in LocalMachine scope with a fixed entropy, so any account on the same
 * machine can decrypt them, but another machine cannot. On other systems the bytes are only
 * Base64-encoded. The prefix lets callers tell stored forms apart: protecting an already prefixed
 * value returns it unchanged, and unprotecting an unprefixed value passes it through as plain
 * text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxraLix.Core.Common
{
    /// <summary>
    /// Sabit ve Uygulamaya Özel (IxraLix) Entropy destekli yerel sır koruma aracı.
    /// Yetkisiz ve harici ortamlarda kolayca çözülemeyecek (Obscured) bir yapı sağlar.
    /// </summary>
    public static class DpapiProtector
    {
        /// <summary>
        /// The check against this marker is ordinal and case-sensitive.
        /// </summary>
        public const string Prefix = "DPAPI:";

        /// <summary>
        /// Protect and Unprotect must use identical entropy; values stored under different entropy
        /// fail to decrypt, and UnprotectString then yields an empty string.
        /// </summary>
        private static readonly byte[] AppEntropy = Encoding.UTF8.GetBytes("IxraLix.LocalSecret.v1|7F9E4A21");

        public static bool IsProtected(string? value)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static string ProtectString(string? plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            // This keeps repeated saves from wrapping a value twice; a plain secret that happens
            // to start with the prefix is also returned as is.
            if (IsProtected(plainText)) return plainText;

            byte[] data = Encoding.UTF8.GetBytes(plainText);

            if (OperatingSystem.IsWindows())
            {
                byte[] protectedData = ProtectedData.Protect(data, AppEntropy, DataProtectionScope.LocalMachine);
                // The UTF-8 copy of the plaintext is zeroed once the ciphertext exists.
                Array.Clear(data, 0, data.Length);
                return Prefix + Convert.ToBase64String(protectedData);
            }
            else
            {
                return Prefix + Convert.ToBase64String(data);
            }
        }

        public static string UnprotectString(string? protectedOrPlainText)
        {
            if (string.IsNullOrEmpty(protectedOrPlainText)) return "";
            // Unprefixed input is treated as legacy plain text and returned unchanged, which lets
            // callers load old files.
            if (!IsProtected(protectedOrPlainText)) return protectedOrPlainText;

            string encoded = protectedOrPlainText.Substring(Prefix.Length);
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(encoded);

                if (OperatingSystem.IsWindows())
                {
                    byte[] plainBytes = ProtectedData.Unprotect(cipherBytes, AppEntropy, DataProtectionScope.LocalMachine);
                    try
                    {
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                    finally
                    {
                        Array.Clear(plainBytes, 0, plainBytes.Length);
                    }
                }
                else
                {
                    return Encoding.UTF8.GetString(cipherBytes);
                }
            }
            catch
            {
                // Bad Base64 and a failed decryption both yield an empty string, which callers
                // cannot tell apart from an empty secret.
                return "";
            }
        }

        /// <summary>
        /// The byte variants add no prefix, so the caller must track whether data is protected. On
        /// non-Windows systems the same array instance is returned.
        /// </summary>
        public static byte[] ProtectBytes(byte[] plainBytes)
        {
            if (plainBytes == null || plainBytes.Length == 0) return Array.Empty<byte>();
            if (OperatingSystem.IsWindows())
            {
                return ProtectedData.Protect(plainBytes, AppEntropy, DataProtectionScope.LocalMachine);
            }
            return plainBytes;
        }

        public static byte[] UnprotectBytes(byte[] protectedBytes)
        {
            if (protectedBytes == null || protectedBytes.Length == 0) return Array.Empty<byte>();
            if (OperatingSystem.IsWindows())
            {
                // Unlike UnprotectString, failures here propagate as exceptions.
                return ProtectedData.Unprotect(protectedBytes, AppEntropy, DataProtectionScope.LocalMachine);
            }
            return protectedBytes;
        }
    }
}
