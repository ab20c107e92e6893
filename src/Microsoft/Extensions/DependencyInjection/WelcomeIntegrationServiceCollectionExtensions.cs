/*
 * Registers everything the structured content integration needs in one call. That covers the
 * content definitions and management APIs secured by OpenIddict validation, preview features for
 * the delivery API, the asset identity route, preview authorization, DAM core services and JSON
 * settings for the asset identity controller. The authorization handler and the options configurer
 * work as a pair: the configurer wraps the CMS edit and preview policies in
 * WrappedAuthorizationRequirement, which is the requirement the handler acts on. The method
 * returns the same collection so calls can be chained.
 */
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Controllers;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentDefinitionsApi;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Extensions for initializing Welcome Structured Content support 
    /// </summary>
    public static class WelcomeIntegrationServiceCollectionExtensions
    {
        /// <summary>
        /// Adds support for structured content for welcome cloud integration
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection AddStructuredContentSupport(this IServiceCollection services)
        {
            // Add Content Delivery support for SaaS
            services
                .AddContentDefinitionsApi(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme, o =>
                {
                    o.UsePreviewFeatures();
                })
                .AddContentManagementApi(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)
                .AddOpenIDConnectUI();

            // Add Preview feature support for the delivery api
            services.ConfigureContentApiOptions(o => o.UsePreviewFeatures());

            // Asset identity
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IEndpointRoutingExtension, AssetIdentityEndpointRoutingExtension>());

            // Preview authentication
            services.TryAddEnumerable(ServiceDescriptor.Scoped<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, PreviewAuthorizationHandler>());
            // Post-configuration runs after all regular options configuration, so the CMS policies
            // it wraps are already defined by then.
            services.ConfigureOptions<PreviewAuthorizationOptionsConfigurer>();

            services.AddDAMCore();

            services.UseSystemTextJsonSerialization(typeof(DAMAssetIdentityController).Assembly, settings =>
            {
                settings.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
            });

            return services;
        }
    }
}
