/*
 * Keeps one secret string per install that the app can fetch again on every launch. The first call
 * makes 24 random bytes and encodes them as Base64. It encrypts that text with an RSA key pair
 * held in the Android keystore and stores the ciphertext in the default shared preferences. Later
 * calls read the ciphertext back and decrypt it with the keystore's private key. GetProtectionKey
 * drives the whole path, loading the keystore and creating the key pair before Encrypt or Decrypt
 * uses _keyStore. Any failure is logged and replaced by a fixed fallback string, so callers get a
 * non-empty value.
 */
using System;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Security;
using Android.Security.Keystore;
using Java.IO;
using Java.Math;
using Java.Security;
using Java.Security.Spec;
using Java.Util;
using Javax.Crypto;
using Javax.Security.Auth.X500;
using Serilog;
using Object = Java.Lang.Object;

namespace Dorveren.MobileX.Common.Droid
{
    /// <summary>
    /// Holds the loaded keystore between calls; disposing releases the Java keystore object.
    /// </summary>
    public class Encryption : IDisposable
    {
        /// <summary>
        /// Alias of the RSA key pair inside the Android keystore; it holds the same text as
        /// PROTECTION_KEY but names a keystore entry, not a preference.
        /// </summary>
        const string KEY_ALIAS = "ProtectionKey";
        const string AndroidKeyStore = "AndroidKeyStore";
        /// <summary>
        /// Must match the block mode and padding set on the key in InitKeyStore, because keys built
        /// with KeyGenParameterSpec can only be used with the modes and paddings they were created
        /// for.
        /// </summary>
        const string RSA_MODE = "RSA/ECB/PKCS1Padding";
        const int RSA_KEY_SIZE = 2048;
        /// <summary>
        /// Number of random bytes in a new secret; Base64 turns 24 bytes into 32 characters (24 / 3
        /// × 4), well under the 245-byte limit of a 2048-bit RSA key with PKCS#1 v1.5 padding (256
        /// − 11).
        /// </summary>
        const int PROTECTED_KEY_SIZE = 24;
        /// <summary>
        /// Preference key under which the Base64 ciphertext is stored.
        /// </summary>
        const string PROTECTION_KEY = "ProtectionKey";

        KeyStore _keyStore;
        bool disposedValue;

        public string GetProtectionKey()
        {
            var protectionKey = "";

            try
            {
                InitKeyStore();
                var encryptedPK = GetEncryptedPk();

                // An empty value means nothing was stored yet, or an earlier save wrote an empty
                // string after Encrypt returned one; either way a new secret is made and saved.
                if (string.IsNullOrEmpty(encryptedPK))
                {
                    protectionKey = GetRandomString();
                    encryptedPK = Encrypt(protectionKey);
                    SaveEncryptedPK(encryptedPK);
                }
                else
                {
                    // A ciphertext that isn't valid Base64 or doesn't match the key pair can throw
                    // here; the catch below logs it and the fallback string is returned.
                    protectionKey = Decrypt(encryptedPK);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(GetProtectionKey) + " failed.");
            }

            // Covers both a thrown exception and an empty string from Encrypt or Decrypt when the
            // keystore has no private-key entry.
            if (string.IsNullOrEmpty(protectionKey))
            {
                return "FallBackEncryption key";
            }
            return protectionKey;
        }

        string GetEncryptedPk()
        {
            // Reads the app's default shared preferences through the context stored by
            // Module.Init; returns an empty string when the preference is absent.
            var context = Module.AppContext;
            var encryptedPK = string.Empty;

            using (var pref = PreferenceManager.GetDefaultSharedPreferences(context))
            {
                if (pref != null)
                    encryptedPK = pref.GetString(PROTECTION_KEY, "");
            }

            return encryptedPK;
        }

        void SaveEncryptedPK(string encryptedPk)
        {
            using (var pref = PreferenceManager.GetDefaultSharedPreferences(Module.AppContext))
            {
                if (pref != null)
                {
                    using (ISharedPreferencesEditor e = pref.Edit())
                    {
                        e.PutString(PROTECTION_KEY, encryptedPk);
                        // Commit writes synchronously, so the ciphertext is stored before
                        // GetProtectionKey hands out the secret.
                        e.Commit();
                    }
                }
            }
        }

        void InitKeyStore()
        {
            _keyStore = KeyStore.GetInstance(AndroidKeyStore);
            // Load(null) must run before the Android keystore can be queried; it takes no stream
            // or password.
            _keyStore.Load(null);

            // The key pair is created only once; later calls find the alias and reuse it.
            if (!_keyStore.ContainsAlias(KEY_ALIAS))
            {
                IAlgorithmParameterSpec spec;

                var principal = new X500Principal("CN=LN.MobileService,O=Dorveren");
                var start = Calendar.Instance;
                var end = Calendar.Instance;
                // The certificate is valid from now for 30 years.
                end.Add(CalendarField.Year, 30);

                // API 23 and later use KeyGenParameterSpec, which lists the allowed block modes
                // and paddings; older versions use KeyPairGeneratorSpec, which has no such list.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                {
                    spec = new KeyGenParameterSpec.Builder(
                            KEY_ALIAS,
                            Android.Security.Keystore.KeyStorePurpose.Encrypt | Android.Security.Keystore.KeyStorePurpose.Decrypt)
                        .SetCertificateSubject(
                            principal)
                        .SetBlockModes(
                            Android.Security.Keystore.KeyProperties.BlockModeEcb)
                        .SetEncryptionPaddings(
                            Android.Security.Keystore.KeyProperties.EncryptionPaddingRsaPkcs1)
                        .SetRandomizedEncryptionRequired(false)
                        .SetKeySize(RSA_KEY_SIZE)
                        .SetCertificateSerialNumber(BigInteger.One)
                        .SetCertificateNotBefore(start.Time)
                        .SetCertificateNotAfter(end.Time)
                        .Build();

                }
                else
                {
                    spec = new KeyPairGeneratorSpec.Builder(Module.AppContext)
                        .SetAlias(KEY_ALIAS)
                        .SetSubject(principal)
                        .SetKeySize(RSA_KEY_SIZE)
                        .SetSerialNumber(BigInteger.One)
                        .SetStartDate(start.Time)
                        .SetEndDate(end.Time)
                        .Build();
                }

                // Generating through the AndroidKeyStore provider stores the pair under KEY_ALIAS,
                // where Encrypt and Decrypt look it up.
                using (var keyPairGenerator = KeyPairGenerator.GetInstance("RSA", AndroidKeyStore))
                {
                    keyPairGenerator.Initialize(spec);
                    var keyPair = keyPairGenerator.GenerateKeyPair();
                }

                spec.Dispose();
            }
        }

        string Encrypt(string plainText)
        {
            using (var privateKeyEntry = _keyStore.GetEntry(KEY_ALIAS, null) as KeyStore.PrivateKeyEntry)
            {
                if (privateKeyEntry != null)
                {
                    using (var cipher = Cipher.GetInstance(RSA_MODE))
                    {
                        // Encrypts with the public key from the entry's certificate, so only the
                        // keystore's private key can reverse it.
                        cipher.Init(CipherMode.EncryptMode, privateKeyEntry.Certificate.PublicKey);
                        // The text is UTF-8 encoded before encryption and the ciphertext is Base64
                        // encoded, so it fits in a string preference.
                        var cipherText = Convert.ToBase64String(cipher.DoFinal(Encoding.UTF8.GetBytes(plainText)));
                        return cipherText;
                    }
                }
            }

            Log.Error("Encryption: Encrypt failed, keystore did not contain a PrivateKeyEntry");
            return "";
        }

        string Decrypt(string encodedText)
        {
            // Reverses Encrypt: Base64 decode, RSA decrypt with the private key, then UTF-8
            // decode.
            var encrypted = Convert.FromBase64String(encodedText);

            using (var privateKeyEntry = _keyStore.GetEntry(KEY_ALIAS, null) as KeyStore.PrivateKeyEntry)
            {
                if (privateKeyEntry != null)
                {
                    using (var cipher = Cipher.GetInstance(RSA_MODE))
                    {
                        cipher.Init(CipherMode.DecryptMode, privateKeyEntry.PrivateKey);
                        var decrypted = cipher.DoFinal(encrypted);
                        return Encoding.UTF8.GetString(decrypted);
                    }
                }
            }

            Log.Error("Encryption: Decrypt failed, keystore did not contain a PrivateKeyEntry");
            return "";
        }

        string GetRandomString()
        {
            using (var rnd = new SecureRandom())
            {
                var arr = new byte[PROTECTED_KEY_SIZE];
                rnd.NextBytes(arr);
                // The 24 bytes become a 32-character Base64 string, which is the secret handed
                // out.
                return Convert.ToBase64String(arr);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guards against double disposal; only the first call releases the keystore.
            if (!disposedValue)
            {
                if (disposing && _keyStore != null)
                {
                    _keyStore.Dispose();
                    _keyStore = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }
}
