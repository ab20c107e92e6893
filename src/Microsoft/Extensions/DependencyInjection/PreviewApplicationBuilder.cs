/*
 * Adds middleware that lets a request carrying an access_token query parameter sign in through
 * OpenIddict validation. On success the token's principal replaces context.User. The same result
 * is also exposed as the request's authentication features, so later authorization,
 * PreviewAuthorizationHandler included, sees the token user. Add it before any middleware that
 * authorizes the request.
 */
using EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Application builder to handle structured content authentication
/// </summary>
public static class PreviewApplicationBuilder
{
    /// <summary>
    /// Adds preview authentication support
    /// </summary>
    /// <param name="app">Application builder</param>
    /// <returns></returns>
    public static IApplicationBuilder UseStructuredContentPreviewAuthentication(this IApplicationBuilder app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Query.ContainsKey("access_token"))
            {
                var result = await context.AuthenticateAsync(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);

                // A failed result, or one without a principal, leaves the request unchanged, and
                // the pipeline still continues to the next middleware.
                if (result.Succeeded && result.Principal != null)
                {
                    // override default user
                    context.User = result.Principal;

                    // expose the OIDC authentication result as request features
                    PreviewAuthenticationFeatures feature = new(result);

                    context.Features
                        .Set<Microsoft.AspNetCore.Http.Features.Authentication.IHttpAuthenticationFeature>(feature);
                    context.Features
                        .Set<Microsoft.AspNetCore.Authentication.IAuthenticateResultFeature>(feature);
                }
            }
            await next(context);
        });

        return app;
    }
}
