/*
 * Replaces the episerver:cmsedit and episerver:preview policies, when they exist, with policies
 * holding a single WrappedAuthorizationRequirement built from the old policy's requirements.
 * PreviewAuthorizationHandler then decides them first, and the original checks remain as the
 * fallback. A policy that is not defined is left undefined.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;

internal class PreviewAuthorizationOptionsConfigurer : IPostConfigureOptions<AuthorizationOptions>
{
    public void PostConfigure(string? name, AuthorizationOptions options)
    {
        var defaultCmsEditPolicy = options.GetPolicy("episerver:cmsedit");
        if (defaultCmsEditPolicy is not null)
        {
            options.AddPolicy("episerver:cmsedit", p => {
                p.Requirements.Add(new WrappedAuthorizationRequirement(defaultCmsEditPolicy.Requirements));
            });
        }

        var defaultPreviewPolicy = options.GetPolicy("episerver:preview");
        if (defaultPreviewPolicy is not null)
        {
            options.AddPolicy("episerver:preview", p => {
                p.Requirements.Add(new WrappedAuthorizationRequirement(defaultPreviewPolicy.Requirements));
            });
        }
    }
}
