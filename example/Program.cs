/*
 * Example host: does the part of the CMS that loads this library, and no more. It loads the OpenID
 * Connect certificates from the key vault, runs OpenIddict's server for the client credentials flow
 * of the client in its settings (no store) with local validation, signs users in by cookie as the
 * CMS does, runs the CMS stand-in with the content in its settings, adds structured content support,
 * and maps the content route and every registered IEndpointRoutingExtension.
 */
using EPiServer.Core;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authentication.Cookies;
using OpenIddict.Abstractions;
using System.Security.Claims;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;

var builder = WebApplication.CreateBuilder(args);
var certificates = builder.Configuration.GetCertificates();
var client = builder.Configuration.GetSection("Client");

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddOpenIddict()
    .AddServer(options => options
        .SetTokenEndpointUris("connect/token")
        .AllowClientCredentialsFlow()
        .AddSigningCertificate(certificates.SigningCertificate!)
        .AddEncryptionCertificate(certificates.EncryptionCertificate!)
        .EnableDegradedMode()
        .AddEventHandler<ValidateTokenRequestContext>(handler => handler.UseInlineHandler(context =>
        {
            if (context.ClientId != client["Id"] || context.ClientSecret != client["Secret"])
            {
                context.Reject(Errors.InvalidClient);
            }

            return default;
        }))
        .AddEventHandler<HandleTokenRequestContext>(handler => handler.UseInlineHandler(context =>
        {
            var identity = new ClaimsIdentity("client", Claims.Name, Claims.Role)
                .SetClaim(Claims.Subject, context.ClientId)
                .SetClaim(Claims.Name, context.ClientId)
                .SetDestinations(_ => [Destinations.AccessToken]);
            context.SignIn(new ClaimsPrincipal(identity));
            return default;
        }))
        .UseAspNetCore().DisableTransportSecurityRequirement())
    .AddValidation(options =>
    {
        options.UseLocalServer();
        options.UseAspNetCore();
    });

var cms = builder.Configuration.GetSection("Cms");
builder.Services.AddCms([.. cms.GetSection("Pages").Get<BasicContent[]>()!, .. cms.GetSection("Media").Get<MediaData[]>()!]);
builder.Services.AddControllers();
builder.Services.AddStructuredContentSupport();

var app = builder.Build();
app.UseRouting();
app.UseAuthentication();
app.UseStructuredContentPreviewAuthentication();
app.UseAuthorization();
app.MapContent();
foreach (var extension in app.Services.GetServices<IEndpointRoutingExtension>())
{
    extension.MapEndpoints(app);
}

app.Run();
