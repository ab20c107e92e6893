/*
 * Holds one authentication result and its user for a request, and serves both feature interfaces
 * from a single object so the two cannot disagree. Setting AuthenticateResult also sets User to
 * that result's principal, and the constructor goes through that setter. Setting User directly
 * clears the result, since the result no longer describes that user.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features.Authentication;
using System.Security.Claims;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;

/// <summary>
/// Implements instances of <see cref="IAuthenticateResultFeature"/> and <see cref="IHttpAuthenticationFeature"/>
/// and bundles both interfaces in a single implementation for the preview authentication.
/// </summary>
internal class PreviewAuthenticationFeatures : IAuthenticateResultFeature, IHttpAuthenticationFeature
{
    private ClaimsPrincipal? _user;
    private AuthenticateResult? _result;

    public PreviewAuthenticationFeatures(AuthenticateResult result)
    {
        AuthenticateResult = result;
    }

    /// <inheritdoc />
    public AuthenticateResult? AuthenticateResult
    {
        get => _result;
        set
        {
            _result = value;
            _user = _result?.Principal;
        }
    }

    /// <inheritdoc />
    public ClaimsPrincipal? User
    {
        get => _user; set
        {
            _user = value;
            _result = null;
        }
    }
}
