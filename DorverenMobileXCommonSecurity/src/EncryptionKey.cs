using System;

namespace Dorveren.MobileX.Common.Security
{
    /// <summary>
    /// Appended to every profile code to form the password. Encrypted values need the same key to
    /// decrypt.
    /// </summary>
    public class EncryptionKey
    {
        /// <summary>
        /// Gets or sets the protection key.
        /// </summary>
        /// <value>The protection key.</value>
        public static String ProtectionKey { internal get; set; }
    }
}
