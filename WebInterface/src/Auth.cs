using System;
using System.Security.Cryptography;
using CommonLib.Models;
using Lorrevio.Database;

namespace WebInterface
{
    /// <summary>
    /// Checks and creates the web users' passwords. The stored form is base64 of a 16-byte salt followed by the
    /// 20-byte PBKDF2-HMAC-SHA1 of the password with that salt (100000 iterations), as the seeded admin user has.
    /// </summary>
    public static class Auth
    {
        private const int SALT_SIZE = 16;
        private const int HASH_SIZE = 20;
        private const int ITERATIONS = 100000;

        /// <summary>
        /// Returns the user when the login exists and the password matches its stored hash, else null.
        /// </summary>
        public static User Login(string login, string password)
        {
            User user = UserController.GetUser(login);
            if (user == null)
            {
                return null;
            }

            byte[] stored = Convert.FromBase64String(user.Password);
            byte[] salt = new byte[SALT_SIZE];
            Array.Copy(stored, 0, salt, 0, SALT_SIZE);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, ITERATIONS, HashAlgorithmName.SHA1, HASH_SIZE);

            return CryptographicOperations.FixedTimeEquals(hash, new ReadOnlySpan<byte>(stored, SALT_SIZE, HASH_SIZE)) ? user : null;
        }

        /// <summary>
        /// Returns the stored form of a new password, with a fresh random salt.
        /// </summary>
        public static string GeneratePassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SALT_SIZE);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, ITERATIONS, HashAlgorithmName.SHA1, HASH_SIZE);

            byte[] stored = new byte[SALT_SIZE + HASH_SIZE];
            Array.Copy(salt, 0, stored, 0, SALT_SIZE);
            Array.Copy(hash, 0, stored, SALT_SIZE, HASH_SIZE);
            return Convert.ToBase64String(stored);
        }
    }
}
