using System.Security.Cryptography.X509Certificates;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Certificates
{
    /// <summary>
    /// Certificate instances for SignAndEncrypt
    /// </summary>
    public class Certificates
    {
        /// <summary>
        /// Signing certificate
        /// </summary>
        public X509Certificate2? SigningCertificate { get; init; }

        /// <summary>
        /// Encryption Certificate
        /// </summary>
        public X509Certificate2? EncryptionCertificate { get; init; }
    }
}
