/*
 * End-to-end tests through the example host built by Hosts. They check what
 * AddStructuredContentSupport registers, the DAM asset mapping endpoint, how access tokens sign in
 * edit and preview requests, and when a token is added to generated media URLs. Token() gets a
 * fresh access token from the example's client credentials endpoint, using the client id and
 * secret these tests expect the example's settings to hold.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Controllers;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentDefinitionsApi;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

/// <summary>Each job, through the example's Program as a user would run it.</summary>
[Collection(nameof(Hosts))]
public class JobTests(Hosts hosts)
{
    /// <summary>
    /// Redirects are not followed, so the cookie scheme's challenge and forbid answers stay visible
    /// as Location headers. xUnit builds a new test class, and so a new client, for each test.
    /// </summary>
    private readonly HttpClient _client = hosts.Example.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public void AddStructuredContentSupport_RegistersTheApisOnTheValidationScheme_AndTheDamCore()
    {
        var services = hosts.Example.Services;
        var definitions = services.GetRequiredService<IOptions<ContentDefinitionsApiOptions>>().Value;
        var management = services.GetRequiredService<IOptions<AuthorizationOptions>>().Value.GetPolicy("ContentManagementAuthorizationPolicy");

        // OpenIddict.Validation.AspNetCore is the scheme name of OpenIddict's validation handler.
        // Both APIs therefore authenticate bearer tokens issued by the example's own server.
        Assert.Equal("OpenIddict.Validation.AspNetCore", definitions.AuthenticationScheme);
        Assert.True(definitions.PreviewFeatures);
        Assert.Equal(["OpenIddict.Validation.AspNetCore"], management!.AuthenticationSchemes);
        Assert.True(services.GetRequiredService<IOptions<ContentApiOptions>>().Value.PreviewFeatures);
        Assert.Contains(services.GetServices<IEndpointRoutingExtension>(), e => e is AssetIdentityEndpointRoutingExtension);
        Assert.NotNull(services.GetService<IDAMAssetIdentityResolver>());
    }

    [Fact]
    public async Task MapDamAsset_GivesOneContentLinkAUrl_AndRefusesBadRequests()
    {
        // Posts camel-case JSON. Only assetUrl varies between calls.
        async Task<HttpResponseMessage> Map(string assetUrl) =>
            await _client.PostAsJsonAsync(DAMAssetIdentityController.Route, new { assetUrl, title = "Logo", mimeType = "image/png" });

        // The first call carries no bearer header, so 401 is expected. The header set next stays
        // on this client for every later call in the test.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Map("https://dam.test/logo.png")).StatusCode);
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Token());
        var first = await (await Map("https://dam.test/logo.png")).Content.ReadAsStringAsync();
        var contentLink = JsonDocument.Parse(first).RootElement.GetProperty("contentLink");

        // The raw text is checked: camel-case names, assetUrl written before contentLink, and no
        // providerName property at all.
        Assert.StartsWith("""{"assetUrl":"https://dam.test/logo.png","contentLink":{"guidValue":""", first);
        Assert.False(contentLink.TryGetProperty("providerName", out _));
        // Mapping the same URL again must give identical JSON, because the resolver keeps one
        // identity per URL.
        Assert.Equal(first, await (await Map("https://dam.test/logo.png")).Content.ReadAsStringAsync());
        Assert.DoesNotContain(contentLink.GetProperty("guidValue").GetString()!, await (await Map("https://dam.test/other.png")).Content.ReadAsStringAsync());
        // An empty URL and a relative one are refused with 400, each with its own validation
        // message.
        var empty = await Map("");
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("'AssetUrl' must be specified", await empty.Content.ReadAsStringAsync());
        Assert.Contains("'AssetUrl' must be an absolute url", await (await Map("/logo.png")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task APreviewRequest_SignsInByAValidAccessToken_AndGoesOnAnonymouslyWithAnInvalidOne()
    {
        // The token rides in the access_token query string. A valid one is enough to pass
        // episerver:preview.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/preview/content/1?access_token={await Token()}")).StatusCode);
        // An invalid token does not fail the request outright. The request goes on without a user,
        // and the policy's challenge redirects to the cookie login page.
        Assert.Contains("/Account/Login", (await _client.GetAsync("/preview/content/1?access_token=invalid")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task ATokenRequest_PassesForContentItsUserMayEdit_AndTheCmsPolicyJudgesTheRest()
    {
        var token = await Token();

        // Content 1 is open to the token's user and content 3 is not, so content 3 is refused.
        // Because a user is signed in, the refusal redirects to AccessDenied rather than Login.
        // Without any token, the request gets the login challenge.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/edit/content/1?access_token={token}")).StatusCode);
        Assert.Contains("/Account/AccessDenied", (await _client.GetAsync($"/edit/content/3?access_token={token}")).Headers.Location!.ToString());
        Assert.Contains("/Account/Login", (await _client.GetAsync("/edit/content/1")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task MediaUrls_CarryTheToken_InEditAndPreviewModeOnly()
    {
        var token = await Token();
        async Task<string?> Url(string path) => (await _client.GetFromJsonAsync<JsonElement>(path)).GetProperty("url").GetString();

        // Content 2 is media, so in preview and edit mode its URL gets the request's token
        // appended. Content 1 keeps its plain URL, and so does media in Default mode under
        // /content.
        Assert.Equal($"/content/2?access_token={token}", await Url($"/preview/content/2?access_token={token}"));
        Assert.Equal($"/content/2?access_token={token}", await Url($"/edit/content/2?access_token={token}"));
        Assert.Equal("/content/1", await Url($"/preview/content/1?access_token={token}"));
        Assert.Equal("/content/2", await Url($"/content/2?access_token={token}"));
    }

    /// <summary>
    /// The access_token property is the standard field of an OAuth 2.0 token response.
    /// </summary>
    private async Task<string> Token()
    {
        var response = await _client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = "preview-client",
            ["client_secret"] = "preview-secret"
        }));
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }
}
