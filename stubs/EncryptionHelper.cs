// Stand-in for the maker's EncryptionHelper library, which cannot be had here: hashing hands on to BCrypt.Net-Next.
using System.Security.Cryptography;

namespace EncryptionHelper
{
    public static class Encryption
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

        public static string HashPassword(string password)
        {
            return BCrypt.Net.BCrypt.HashPassword(password);
        }

        /// <summary>
        /// A missing password or hash never validates.
        /// </summary>
        public static bool ValidatePassword(string password, string hash)
        {
            return password != null && hash != null && BCrypt.Net.BCrypt.Verify(password, hash);
        }

        public static string RandomString(int length)
        {
            char[] result = new char[length];
            for (int i = 0; i < length; i++)
                result[i] = Characters[RandomNumberGenerator.GetInt32(Characters.Length)];
            return new string(result);
        }
    }
}
