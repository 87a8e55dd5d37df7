/*
 * Checks that profile values encrypted with ProfileEncryptor come back only under the
 * EncryptionKey.ProtectionKey they were written with, and that blank input gives null instead of
 * ciphertext. Each test sets that static key first, and the ProtectionKey collection keeps xUnit
 * from running these tests in parallel with the other test classes in the same collection.
 */
using System;
using System.Security.Cryptography;
using Dorveren.MobileX.Common.Security;
using Xunit;

namespace DorverenMobileX.Tests
{
    [Collection("ProtectionKey")]
    public class SecurityTests
    {
        [Fact]
        public void ProfileValueDecryptsWithItsKeyOnly()
        {
            EncryptionKey.ProtectionKey = "device-key-1";
            var encrypted = ProfileEncryptor.Encrypt("PROFILE1", "secret password");

            Assert.NotEqual("secret password", encrypted);
            Assert.Equal("secret password", ProfileEncryptor.Decrypt("PROFILE1", encrypted));

            // With the key changed after encrypting, Decrypt may either throw
            // CryptographicException or return other text. The catch turns a throw into null, so
            // one assertion covers both outcomes.
            EncryptionKey.ProtectionKey = "device-key-2";
            string other;
            try
            {
                other = ProfileEncryptor.Decrypt("PROFILE1", encrypted);
            }
            catch (CryptographicException)
            {
                other = null;
            }
            Assert.NotEqual("secret password", other);
        }

        [Fact]
        public void EmptyValueIsNotEncrypted()
        {
            EncryptionKey.ProtectionKey = "device-key-1";
            // A value of only whitespace counts as empty, so Encrypt returns null. Decrypt of null
            // also returns null.
            Assert.Null(ProfileEncryptor.Encrypt("PROFILE1", " "));
            Assert.Null(ProfileEncryptor.Decrypt("PROFILE1", null));
        }
    }
}
