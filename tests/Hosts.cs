extern alias KeyVaultStandIn;

using KeyVaultStandIn::KeyVault;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests;

/// <summary>
/// Runs the Key Vault stand-in on a free localhost port, serving a signing and an encryption
/// certificate made here, and the example host, which loads them from it.
/// </summary>
public sealed class Hosts : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private WebApplication? _keyVault;

    public string KeyVaultUri { get; private set; } = string.Empty;

    public WebApplicationFactory<Program> Example { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        foreach (var (name, usage) in new[] { ("oidc-signing", X509KeyUsageFlags.DigitalSignature), ("oidc-encryption", X509KeyUsageFlags.KeyEncipherment) })
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(Path.Combine(_folder, name), Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12, string.Empty)));
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        KeyVaultUri = $"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _keyVault = KeyVaultServer.Build(["--urls", KeyVaultUri, "--SecretsFolder", _folder]);
        await _keyVault.StartAsync();
        Example = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("episerver:KeyVaultUri", KeyVaultUri));
    }

    public async Task DisposeAsync()
    {
        await Example.DisposeAsync();
        await _keyVault!.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}

/// <summary>
/// Every class marked [Collection(nameof(Hosts))] shares one Hosts instance, initialized once
/// before its tests and disposed after them.
/// </summary>
[CollectionDefinition(nameof(Hosts))]
public class HostsCollection : ICollectionFixture<Hosts>;
