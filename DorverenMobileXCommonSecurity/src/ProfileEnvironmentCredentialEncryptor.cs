using System;

namespace Dorveren.MobileX.Common.Security
{
    /// <summary>
    /// Class ProfileEnvironmentCredentialEncryptor.
    /// </summary>
    public class ProfileEnvironmentCredentialEncryptor : ProfileEncryptor
    {
        /// <summary>
        /// Encrypts the specified username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="valueToEncrypt">The value to encrypt.</param>
        /// <returns>System.String.</returns>
        public static String Encrypt(String username, string valueToEncrypt)
        {
            // The username takes the profile code's place in the password. Decrypting needs the
            // same username and ProtectionKey.
            return ProfileEncryptor.Encrypt(username, valueToEncrypt);
        }

        /// <summary>
        /// Decrypts the specified username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="encryptedValue">The encrypted value.</param>
        /// <returns>System.String.</returns>
        public static String Decrypt(String username, string encryptedValue)
        {
            // Static methods hide rather than override the base versions. The behaviour is the
            // base Decrypt's.
            return ProfileEncryptor.Decrypt(username, encryptedValue);
        }
    }
}
