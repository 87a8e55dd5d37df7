using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService
{
    /// <summary>
    /// Server certificate check for the app's HTTPS connections.
    /// </summary>
    public static class CertificateValidation
    {
        /// <summary>
        /// Accepts a certificate only without policy errors; a refused one is logged, and the
        /// connection then fails as an invalid certificate.
        /// </summary>
        public static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            Logger.Error("Server certificate refused (" + errors + "): " + certificate?.Subject);
            return false;
        }
    }
}
