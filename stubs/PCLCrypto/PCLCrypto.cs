// Stand-in for the PCLCrypto library, which no package registry serves here.
// Only the members DorverenMobileXCommonSecurity's EncryptionClass calls: AES-CBC with PKCS7 padding, PBKDF2 key derivation
// and random bytes. The work is handed on to System.Security.Cryptography.
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesCbcPkcs7,
    }

    public interface ICryptographicKey
    {
    }

    public interface ISymmetricKeyAlgorithmProvider
    {
        ICryptographicKey CreateSymmetricKey(byte[] keyMaterial);
    }

    public interface ISymmetricKeyAlgorithmProviderFactory
    {
        ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm);
    }

    public interface ICryptographicEngine
    {
        byte[] Encrypt(ICryptographicKey key, byte[] data);
        byte[] Decrypt(ICryptographicKey key, byte[] data);
    }

    public interface ICryptographicBuffer
    {
        byte[] GenerateRandom(int length);
    }

    public interface IDeriveBytes
    {
        byte[] GetBytes(string password, byte[] salt, int iterations, int countBytes);
    }

    public static class WinRTCrypto
    {
        public static ISymmetricKeyAlgorithmProviderFactory SymmetricKeyAlgorithmProvider { get; } = new AesProviderFactory();
        public static ICryptographicEngine CryptographicEngine { get; } = new AesEngine();
        public static ICryptographicBuffer CryptographicBuffer { get; } = new RandomBuffer();
    }

    public static class WinRTExtensions
    {
        public static ISymmetricKeyAlgorithmProvider OpenAlgorithm(this ISymmetricKeyAlgorithmProviderFactory factory, SymmetricAlgorithm algorithm)
        {
            return factory.OpenAlgorithm(algorithm);
        }
    }

    public static class NetFxCrypto
    {
        public static IDeriveBytes DeriveBytes { get; } = new Pbkdf2();
    }

    internal sealed class AesKey : ICryptographicKey
    {
        internal AesKey(byte[] keyMaterial)
        {
            KeyMaterial = (byte[])keyMaterial.Clone();
        }

        internal byte[] KeyMaterial { get; }
    }

    internal sealed class AesProviderFactory : ISymmetricKeyAlgorithmProviderFactory, ISymmetricKeyAlgorithmProvider
    {
        /// <summary>
        /// The algorithm argument is ignored and every key is used as AES-CBC with PKCS7 padding,
        /// while PCLCrypto opens the algorithm it is given.
        /// </summary>
        public ISymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm)
        {
            return this;
        }

        public ICryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            return new AesKey(keyMaterial);
        }
    }

    internal sealed class AesEngine : ICryptographicEngine
    {
        // No IV is passed by the caller: the IV is all zeros, as for an encryption without one.
        private static Aes Create(ICryptographicKey key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = ((AesKey)key).KeyMaterial;
            aes.IV = new byte[aes.BlockSize / 8];
            return aes;
        }

        public byte[] Encrypt(ICryptographicKey key, byte[] data)
        {
            using (var aes = Create(key))
            using (var transform = aes.CreateEncryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] Decrypt(ICryptographicKey key, byte[] data)
        {
            using (var aes = Create(key))
            using (var transform = aes.CreateDecryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }

    internal sealed class RandomBuffer : ICryptographicBuffer
    {
        public byte[] GenerateRandom(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }

    internal sealed class Pbkdf2 : IDeriveBytes
    {
        public byte[] GetBytes(string password, byte[] salt, int iterations, int countBytes)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return derive.GetBytes(countBytes);
            }
        }
    }
}
