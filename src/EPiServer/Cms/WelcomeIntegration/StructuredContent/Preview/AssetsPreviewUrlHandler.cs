/*
 * Appends the current request's access_token to URLs generated for media content while editing or
 * previewing, so media requested from a token-authenticated preview page carries the same token.
 * Handle returns early when the request has no token, when the URL context has no content link, or
 * when the mode is anything other than Edit or Preview.
 */
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Collections.Specialized;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;

internal class AssetsPreviewUrlHandler
{
    private readonly IContextModeResolver _contextModeResolver;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IContentLoader _contentLoader;

    public AssetsPreviewUrlHandler(
        IContextModeResolver contextModeResolver,
        IHttpContextAccessor contextAccessor,
        IContentLoader contentLoader)
    {
        _contextModeResolver = contextModeResolver;
        _contextAccessor = contextAccessor;
        _contentLoader = contentLoader;
    }

    public void Handle(UrlGeneratorEventArgs args)
    {
        StringValues? accessToken = _contextAccessor.HttpContext?.Request.Query["access_token"];

        if (string.IsNullOrEmpty(accessToken?.ToString()))
        {
            // no need to append access token
            return;
        }

        ContentReference content = args.Context.ContentLink;

        if (ContentReference.IsNullOrEmpty(content))
        {
            // no request content
            return;
        }

        // dam asset preview only for edit and preview mode

        ContextMode currentContextMode = _contextModeResolver.CurrentMode;

        if (currentContextMode is ContextMode.Edit or ContextMode.Preview)
        {
            IContent current = _contentLoader.Get<IContent>(content);

            // Pages and blocks keep their URLs unchanged, because only content implementing
            // IContentMedia gets the token.
            if (current is not IContentMedia)
            {
                // only for media
                return;
            }

            NameValueCollection queryParameters = args.Context.Url.QueryCollection;

            // NameValueCollection.Add keeps any existing access_token value and appends this one
            // under the same key.
            queryParameters.Add("access_token", accessToken?.ToString());
        }
    }
}
