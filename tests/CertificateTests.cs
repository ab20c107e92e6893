using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests;

[Collection(nameof(Hosts))]
public class CertificateTests(Hosts hosts)
{
    [Fact]
    public void GetCertificates_ReadsBothSecretsFromTheVault_WithTheirKeys()
    {
        var certificates = new ConfigurationBuilder()
            .AddInMemoryCollection([new("episerver:KeyVaultUri", hosts.KeyVaultUri)]).Build()
            .GetCertificates();

        Assert.Equal("CN=oidc-signing", certificates.SigningCertificate!.Subject);
        Assert.True(certificates.SigningCertificate.HasPrivateKey);
        Assert.Equal("CN=oidc-encryption", certificates.EncryptionCertificate!.Subject);
        Assert.True(certificates.EncryptionCertificate.HasPrivateKey);
    }

    /// <summary>
    /// An empty configuration has no episerver:KeyVaultUri, so no vault host is needed for the
    /// expected ArgumentNullException.
    /// </summary>
    [Fact]
    public void GetCertificates_WithoutTheVaultSetting_ThrowsBeforeAnyVaultCall() =>
        Assert.Throws<ArgumentNullException>(() => new ConfigurationBuilder().Build().GetCertificates());
}
