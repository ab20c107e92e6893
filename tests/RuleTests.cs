/*
 * Unit tests that build the structured content types directly, from hand-made requests, stores and
 * stub requirements, for branches the job tests leave untaken. Editor is a signed-in principal
 * named editor in the role WebEditors, and Request turns a URL into an accessor over a fresh
 * HttpContext. Outcomes are read from what the stubs record: the metadata handed to NullResolver,
 * whether RecordingRequirement was called, and the results left on each
 * AuthorizationHandlerContext.
 */
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Controllers;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;
using System.Text.Json;

namespace Security.Tests;

/// <summary>The rules the jobs rest on, for the branches the job tests do not take.</summary>
public class RuleTests
{
    /// <summary>
    /// The identity counts as authenticated because it has an authentication type. Its name matches
    /// the access entries used below, and its role matches the CMS policies.
    /// </summary>
    private static readonly ClaimsPrincipal Editor = new(new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, "editor"), new Claim(ClaimTypes.Role, "WebEditors")], "test"));

    /// <summary>
    /// The cases expect uppercase IMAGE/JPEG to still give Image, and an unknown or null MIME type
    /// to give Asset.
    /// </summary>
    [Theory]
    [InlineData("IMAGE/JPEG", DAMAssetType.Image)]
    [InlineData("video/mp4", DAMAssetType.Video)]
    [InlineData("application/pdf", DAMAssetType.Asset)]
    [InlineData(null, DAMAssetType.Asset)]
    public void Map_PassesTheAssetTypeOfTheMimeType_AndRefusesANullIdentity(string? mimeType, DAMAssetType expected)
    {
        var resolver = new NullResolver();

        var result = new DAMAssetIdentityController(resolver).Map(new() { AssetUrl = "https://dam.test/a.jpg", Title = "A", MimeType = mimeType });

        // The metadata string handed to the resolver must deserialize to the title and the asset
        // type.
        Assert.Equal(new DAMMetadata("A", expected), JsonSerializer.Deserialize<DAMMetadata>(resolver.Metadata!));
        // A null identity must become a 400 whose model errors hold the key ContentGuid.
        Assert.True(Assert.IsType<SerializableError>(Assert.IsType<BadRequestObjectResult>(result).Value).ContainsKey("ContentGuid"));
    }

    /// <summary>
    /// Three ways to fall back: no token; a token whose routed id 9 is absent from the store; and a
    /// token in Default mode, outside /edit and /preview.
    /// </summary>
    [Theory]
    [InlineData("/preview/content/1", "1")]
    [InlineData("/preview/content/9?access_token=t", "9")]
    [InlineData("/content/1?access_token=t", "1")]
    public async Task PreviewAuthorizationHandler_WithoutToken_RoutedContent_OrEditOrPreviewMode_FallsBack(string url, string routedId)
    {
        var accessor = Request(url);
        // No routing runs here, so the id that ContentRouteHelper reads is set by hand.
        accessor.HttpContext!.Request.RouteValues["id"] = routedId;
        var handler = new PreviewAuthorizationHandler(accessor, new ContextModeResolver(accessor),
            new ContentRouteHelper(accessor, new ContentStore([new BasicContent { Id = 1, Access = { ["editor"] = AccessLevel.Edit } }])),
            new ContentAccessEvaluator());
        // The test counts a call to this requirement's HandleAsync as the handler falling back.
        var requirement = new RecordingRequirement();

        await handler.HandleAsync(new AuthorizationHandlerContext([requirement], Editor, null));

        Assert.True(requirement.FellBack);
    }

    [Fact]
    public async Task WrappedAuthorizationRequirement_CopiesTheOutcomeOfTheOriginalRequirements()
    {
        // A new HttpContextAccessor sets the ambient context for this async flow. Its services add
        // the default authorization setup, whose pass-through handler runs requirements that are
        // their own handlers, such as RefusingRequirement.
        new HttpContextAccessor().HttpContext = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().AddLogging().AddAuthorization().BuildServiceProvider()
        };

        async Task<AuthorizationHandlerContext> Judge(IAuthorizationRequirement original)
        {
            var wrapped = new WrappedAuthorizationRequirement([original]);
            var context = new AuthorizationHandlerContext([wrapped], Editor, null);
            await wrapped.HandleAsync(context);
            return context;
        }

        // A met role passes. An unmet role fails with no reasons. A refusal's reason is carried
        // over as is.
        Assert.True((await Judge(new RolesAuthorizationRequirement(["WebEditors"]))).HasSucceeded);
        var unmet = await Judge(new RolesAuthorizationRequirement(["Administrators"]));
        Assert.True(unmet.HasFailed);
        Assert.Empty(unmet.FailureReasons);
        var refused = await Judge(new RefusingRequirement());
        Assert.Equal("refused", Assert.Single(refused.FailureReasons).Message);
    }

    [Fact]
    public void PreviewAuthorizationOptionsConfigurer_WrapsADefinedPolicy_AndLeavesAnUndefinedOneUndefined()
    {
        var options = new AuthorizationOptions();
        options.AddPolicy("episerver:cmsedit", p => p.RequireRole("WebEditors"));

        // The options are post-configured with only episerver:cmsedit defined.
        new PreviewAuthorizationOptionsConfigurer().PostConfigure(null, options);

        // The defined policy ends up with a single wrapped requirement, and the undefined preview
        // policy is not created.
        Assert.IsType<WrappedAuthorizationRequirement>(Assert.Single(options.GetPolicy("episerver:cmsedit")!.Requirements));
        Assert.Null(options.GetPolicy("episerver:preview"));
    }

    /// <summary>
    /// The first case has no token. In the second, content id 0 makes the link empty.
    /// </summary>
    [Theory]
    [InlineData("/preview/content/2", 2)]
    [InlineData("/preview/content/2?access_token=t", 0)]
    public void AssetsPreviewUrlHandler_WithoutTokenOrContentLink_LeavesTheUrl(string url, int contentId)
    {
        var accessor = Request(url);
        // Content 2 is media, so only the missing token or the empty link can leave the URL
        // unchanged.
        var handler = new AssetsPreviewUrlHandler(new ContextModeResolver(accessor), accessor, new ContentStore([new MediaData { Id = 2 }]));
        var args = new UrlGeneratorEventArgs(new(new ContentReference(contentId), new UrlBuilder("/content/2")));

        handler.Handle(args);

        Assert.Equal("/content/2", args.Context.Url.ToString());
    }

    [Fact]
    public void PreviewAuthenticationFeatures_SettingTheUser_ClearsTheResult()
    {
        // Built from a successful result, User reads the ticket's principal.
        var features = new PreviewAuthenticationFeatures(AuthenticateResult.Success(new AuthenticationTicket(Editor, "token")));
        Assert.Same(Editor, features.User);

        features.User = new ClaimsPrincipal();

        // Setting User drops the stored authentication result.
        Assert.Null(features.AuthenticateResult);
    }

    /// <summary>
    /// Splits the URL at '?' into path and query. Without a '?', the QueryString is empty.
    /// </summary>
    private static HttpContextAccessor Request(string url)
    {
        var context = new DefaultHttpContext();
        var parts = url.Split('?');
        context.Request.Path = parts[0];
        context.Request.QueryString = new(parts.Length > 1 ? "?" + parts[1] : null);
        return new HttpContextAccessor { HttpContext = context };
    }

    /// <summary>
    /// Records the metadata it is given and returns no identity, so the controller's null branch
    /// runs.
    /// </summary>
    private class NullResolver : IDAMAssetIdentityResolver
    {
        public string? Metadata { get; private set; }

        public DAMAssetIdentity? Get(Uri assetUri, string metadata, bool createIfMissing)
        {
            Metadata = metadata;
            return null;
        }
    }

    /// <summary>
    /// Has no original requirements, and its HandleAsync only records that it ran.
    /// </summary>
    private class RecordingRequirement() : WrappedAuthorizationRequirement([])
    {
        public bool FellBack { get; private set; }

        public override Task HandleAsync(AuthorizationHandlerContext context)
        {
            FellBack = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Is both the requirement and its handler, and always fails with the reason "refused".
    /// </summary>
    private class RefusingRequirement : AuthorizationHandler<RefusingRequirement>, IAuthorizationRequirement
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, RefusingRequirement requirement)
        {
            context.Fail(new AuthorizationFailureReason(this, "refused"));
            return Task.CompletedTask;
        }
    }
}
