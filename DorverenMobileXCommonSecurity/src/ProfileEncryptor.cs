using System;

namespace Dorveren.MobileX.Common.Security
{
    /// <summary>
    /// Class ProfileEncryptor.
    /// </summary>
    public class ProfileEncryptor
    {
        /// <summary>
        /// The salt
        /// </summary>
        private static readonly byte[] salt = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileEncryptor"/> class.
        /// </summary>
        protected ProfileEncryptor()
        {

        }


        /// <summary>
        /// Encrypts the specified profile code.
        /// </summary>
        /// <param name="profileCode">The profile code.</param>
        /// <param name="valueToEncrypt">The value to encrypt.</param>
        /// <returns>System.String.</returns>
        public static String Encrypt(String profileCode, string valueToEncrypt)
        {
            // Blank or whitespace input returns null instead of ciphertext. Callers must handle
            // null.
            if (String.IsNullOrWhiteSpace(valueToEncrypt))
            {
                return null;
            }

            // The password is the profile code followed by ProtectionKey, so decryption needs both
            // unchanged.
            var bytes = EncryptionClass.EncryptAes(valueToEncrypt, ComposeValue(profileCode), salt);

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Decrypts the specified profile code.
        /// </summary>
        /// <param name="profileCode">The profile code.</param>
        /// <param name="encryptedValue">The encrypted value.</param>
        /// <returns>System.String.</returns>
        public static String Decrypt(String profileCode, string encryptedValue)
        {
            // Mirrors Encrypt, so a stored null or blank value reads back as null.
            if (String.IsNullOrWhiteSpace(encryptedValue))
            {
                return null;
            }

            // Input must be Base64 text produced by Encrypt. Malformed Base64 throws
            // FormatException.
            return EncryptionClass.DecryptAes(Convert.FromBase64String(encryptedValue), ComposeValue(profileCode), salt);
        }

        private static string ComposeValue(string profileCode)
        {
            return profileCode + EncryptionKey.ProtectionKey;
        }      

    }
}
