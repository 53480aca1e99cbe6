using System;
using System.Security.Cryptography;

namespace IxraLix.Security
{
    /// <summary>
    /// Irreversible, salted password hashing using PBKDF2.
    /// Produces a base64-encoded blob of <c>[16-byte salt][32-byte derived key]</c>.
    /// Verification never reverses the hash — it re-derives with the stored salt
    /// and compares in constant time.
    /// </summary>
    public static class PasswordHasher
    {
        private const int SaltSize = 16;
        private const int HashSize = 32;
        private const int Iterations = 100_000;

        /// <summary>Hashes a password into a base64 string suitable for storage.</summary>
        public static string HashPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return string.Empty;

            byte[] salt = new byte[SaltSize];
            RandomNumberGenerator.Fill(salt);

            byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
                password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);

            byte[] blob = new byte[SaltSize + HashSize];
            Buffer.BlockCopy(salt, 0, blob, 0, SaltSize);
            Buffer.BlockCopy(derived, 0, blob, SaltSize, HashSize);
            return Convert.ToBase64String(blob);
        }

        /// <summary>Verifies an incoming password against a stored base64 hash.</summary>
        public static bool VerifyPassword(string password, string storedHashBase64)
        {
            if (string.IsNullOrEmpty(storedHashBase64) || string.IsNullOrEmpty(password))
                return false;

            try
            {
                byte[] blob = Convert.FromBase64String(storedHashBase64);
                if (blob.Length != SaltSize + HashSize)
                    return false;

                byte[] salt = new byte[SaltSize];
                Buffer.BlockCopy(blob, 0, salt, 0, SaltSize);

                byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
                    password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);

                return CryptographicOperations.FixedTimeEquals(
                    blob.AsSpan(SaltSize, HashSize), derived);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Generates a strong, random temporary password suitable for the no-password
        /// connection mode. Contains upper, lower, digit, and symbol characters so it
        /// passes any complexity check while staying easy to read aloud.
        /// </summary>
        public static string GenerateStrongPassword(int length = 14)
        {
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
            const string lower = "abcdefghijkmnpqrstuvwxyz";
            const string digits = "23456789";
            const string symbols = "!@#$%*?+-=";
            const string all = upper + lower + digits + symbols;

            if (length < 12)
                length = 12;

            char[] chars = new char[length];

            // Guarantee every character class is represented.
            chars[0] = upper[RandomNumberGenerator.GetInt32(upper.Length)];
            chars[1] = upper[RandomNumberGenerator.GetInt32(upper.Length)];
            chars[2] = lower[RandomNumberGenerator.GetInt32(lower.Length)];
            chars[3] = lower[RandomNumberGenerator.GetInt32(lower.Length)];
            chars[4] = digits[RandomNumberGenerator.GetInt32(digits.Length)];
            chars[5] = digits[RandomNumberGenerator.GetInt32(digits.Length)];
            chars[6] = symbols[RandomNumberGenerator.GetInt32(symbols.Length)];
            chars[7] = symbols[RandomNumberGenerator.GetInt32(symbols.Length)];
            for (int i = 8; i < length; i++)
                chars[i] = all[RandomNumberGenerator.GetInt32(all.Length)];

            // Fisher-Yates shuffle so the guaranteed characters aren't in fixed positions.
            for (int i = length - 1; i > 0; i--)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (chars[i], chars[j]) = (chars[j], chars[i]);
            }

            return new string(chars);
        }
    }
}
