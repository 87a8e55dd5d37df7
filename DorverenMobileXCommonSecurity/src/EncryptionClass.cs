/*
 * Encrypts and decrypts UTF-8 text with AES in CBC mode with PKCS7 padding, using a 32-byte key
 * derived from a password and salt. Both directions derive the key identically, so decryption
 * recovers the text only with the same password and salt used to encrypt. CreateSalt supplies
 * random salt bytes.
 */
using PCLCrypto;
using System.Text;

namespace Dorveren.MobileX.Common.Security
{
    internal static class EncryptionClass
    {

        public static byte[] EncryptAes(string data, string password, byte[] salt)
        {

            // The length and iteration count must stay equal to those in DecryptAes, or the
            // derived keys differ.
            var Key = CreateDerivedKey(password, salt, 32, 1000);

            var algorithm = WinRTExtensions.OpenAlgorithm(
                                WinRTCrypto.SymmetricKeyAlgorithmProvider,
                                SymmetricAlgorithm.AesCbcPkcs7);
            ICryptographicKey key = algorithm.CreateSymmetricKey(Key);

            return WinRTCrypto.CryptographicEngine.Encrypt(key, Encoding.UTF8.GetBytes(data));
        }

        public static string DecryptAes(byte[] data, string password, byte[] salt)
        {

            var Key = CreateDerivedKey(password, salt, 32, 1000);

            var algorithm = WinRTExtensions.OpenAlgorithm(
                                WinRTCrypto.SymmetricKeyAlgorithmProvider,
                                SymmetricAlgorithm.AesCbcPkcs7);

            ICryptographicKey key = algorithm.CreateSymmetricKey(Key);

            var decrypted = WinRTCrypto.CryptographicEngine.Decrypt(key, data);

            return Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
        }

        public static byte[] CreateSalt(int lengthInBytes)
        {
            return WinRTCrypto.CryptographicBuffer.GenerateRandom(lengthInBytes);
        }

        private static byte[] CreateDerivedKey(string password, byte[] salt, int keyLengthInBytes = 32, int iterations = 1000)
        {
            // Stretches the password with the salt over the given iteration count into a key of
            // the requested length.
            return PCLCrypto.NetFxCrypto.DeriveBytes.GetBytes(password, salt, iterations, keyLengthInBytes);
        }

    }

}
