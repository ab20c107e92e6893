/*
 * Loads the signing and encryption certificates for the OpenID Connect setup from a key vault.
 * GetCertificates reads the vault address from configuration, builds one SecretClient with
 * DefaultAzureCredential and passes it to GetCertificate once for each secret name. Each secret
 * holds a base64 certificate, which is decoded and loaded with its key in the machine key store.
 * All vault calls are synchronous, so the caller blocks until both secrets are read.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.Certificates;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Extensions to manage the certificate loading
    /// </summary>
    public static class CertificateExtensions
    {
        private const string VAULT_URI_KEY = "episerver:KeyVaultUri";
        private const string SIGNING_CERT_NAME = "oidc-signing";
        private const string ENCRYPTION_CERT_NAME = "oidc-encryption";
        /// <summary>
        /// Gets the certificates
        /// </summary>
        /// <param name="configuration">Configuration</param>
        /// <returns>User's Certificates</returns>
        public static Certificates GetCertificates(this IConfiguration configuration)
        {
            // A missing episerver:KeyVaultUri setting yields a null string, and the Uri
            // constructor throws on it before any vault call is made.
            SecretClient client = new(new Uri(configuration[VAULT_URI_KEY]), new DefaultAzureCredential());

            return new()
            {
                EncryptionCertificate  = GetCertificate(client, ENCRYPTION_CERT_NAME),
                SigningCertificate = GetCertificate(client,SIGNING_CERT_NAME)
            };
        }

        /// <summary>
        /// Gets the certificate
        /// </summary>
        /// <param name="client">KeyVault client</param>
        /// <param name="name">Certificate name to access</param>
        /// <returns>Certificate instance</returns>
        private static X509Certificate2 GetCertificate(this SecretClient client, string name)
        {
            KeyVaultSecret secret = client.GetSecret(name);
            byte[] bytes = Convert.FromBase64String(secret.Value);

            return new X509Certificate2(bytes, string.Empty, X509KeyStorageFlags.MachineKeySet);
        }
    }
}
