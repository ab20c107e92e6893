/*
 * Decides the wrapped CMS edit and preview requirements for token-based preview requests and hands
 * every other request back to the original requirements. A request succeeds here only when it has
 * an access_token query parameter, is routed to content, runs in Edit or Preview mode and its user
 * has Edit access to that content. Otherwise the request falls back to
 * WrappedAuthorizationRequirement.HandleAsync, which runs the policy's original checks.
 */
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;

/// <summary>
/// Access authorization for the cms preview
/// </summary>
internal class PreviewAuthorizationHandler : AuthorizationHandler<WrappedAuthorizationRequirement>
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IContextModeResolver _contextModeResolver;
    private readonly IContentRouteHelper _contentRouteHelper;
    private readonly IContentAccessEvaluator _contentAccessEvaluator;
    public PreviewAuthorizationHandler(
        IHttpContextAccessor httpContextAccessor,
        IContextModeResolver contextModeResolver,
        IContentRouteHelper contentRouteHelper,
        IContentAccessEvaluator contentAccessEvaluator)
    {
        _httpContextAccessor = httpContextAccessor;
        _contextModeResolver = contextModeResolver;
        _contentRouteHelper = contentRouteHelper;
        _contentAccessEvaluator = contentAccessEvaluator;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, WrappedAuthorizationRequirement requirement)
    {
        HttpContext? httpContext = _httpContextAccessor.HttpContext;

        if (httpContext is null || !httpContext.Request.Query.ContainsKey("access_token"))
        {
            await requirement.HandleAsync(context);
            return;
        }

        // Content comes from the current route, and a request that did not resolve to content
        // falls back to the original checks.
        IContent? content = _contentRouteHelper.Content;

        if (content is null)
        {
            await requirement.HandleAsync(context);
            return;
        }

        var currentMode = _contextModeResolver.CurrentMode;
        // In Edit or Preview mode the original requirements are never consulted. A token user
        // without Edit access gets neither Succeed nor Fail, so the requirement stays unmet.
        if (currentMode is ContextMode.Edit or ContextMode.Preview)
        {
            if (_contentAccessEvaluator.HasAccess(content, context.User,  AccessLevel.Edit))
            {
                context.Succeed(requirement);
            }
            return;
        }

        await requirement.HandleAsync(context);
    }
}
