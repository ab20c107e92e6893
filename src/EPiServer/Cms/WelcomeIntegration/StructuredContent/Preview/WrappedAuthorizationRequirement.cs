/*
 * Carries the original requirements of a CMS policy and, when asked, evaluates them through a
 * nested IAuthorizationService call, then copies the outcome onto the outer context. Success marks
 * this wrapper as succeeded. Failure fails the outer context with the first failure reason, or
 * with a plain failure when none was given. The service is resolved through Injected rather than
 * through the constructor.
 */
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authorization;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;

internal class WrappedAuthorizationRequirement : IAuthorizationRequirement
{
    private readonly IReadOnlyList<IAuthorizationRequirement> _defaultRequirements;
    internal Injected<IAuthorizationService> AuthorizationService;

    public WrappedAuthorizationRequirement(IReadOnlyList<IAuthorizationRequirement> defaultRequirements)
    {
        _defaultRequirements = defaultRequirements;
    }
    public virtual async Task HandleAsync(AuthorizationHandlerContext context)
    {
        var authorizationResult = await AuthorizationService.Service.AuthorizeAsync(
            context.User,
            context.Resource,
            _defaultRequirements);


        if (authorizationResult.Succeeded)
        {
            context.Succeed(this);
        }
        else
        {
            var reason = authorizationResult.Failure?.FailureReasons.FirstOrDefault();
            if (reason != null)
            {
                context.Fail(reason);
            }
            else
            {
                context.Fail();
            }
        }
    }
}
