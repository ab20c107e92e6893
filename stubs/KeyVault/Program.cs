/*
 * Key Vault stand-in: no key vault can be reached here, so this small server serves secrets in the
 * shape that SecretClient reads ({"value", "id"}) from the folder named by the setting
 * SecretsFolder, one file a secret, named as the secret; a secret it does not hold is 404. Run it
 * on an https://localhost URL: it uses the ASP.NET Core development certificate and asks for no
 * token, because the sign-in side of the vault is not rebuilt. start.sh makes the certificates and
 * starts it.
 */
KeyVault.KeyVaultServer.Build(args).Run();

namespace KeyVault
{
    public static class KeyVaultServer
    {
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.Create(args);
            var folder = app.Configuration["SecretsFolder"]!;
            app.MapGet("/secrets/{name}/{version?}", (string name, HttpRequest request) =>
            {
                var path = Path.Combine(folder, name);
                return File.Exists(path)
                    ? Results.Json(new { value = File.ReadAllText(path).Trim(), id = $"https://{request.Host}/secrets/{name}" })
                    : Results.NotFound();
            });
            return app;
        }
    }
}
