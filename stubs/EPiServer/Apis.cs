/*
 * Stand-in for the CMS's content delivery, definitions and management APIs, its OpenID Connect UI
 * and its shell (EPiServer.ContentApi.*, EPiServer.ContentDefinitionsApi, EPiServer.Shell.Web.Mvc),
 * which are not served here. The APIs keep their options, the management API defines the policy
 * ContentManagementAuthorizationPolicy, and the OpenID Connect UI is not rebuilt. JsonDataResult
 * writes its value with the JSON settings registered for the assembly of its controller.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentDefinitionsApi;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Reflection;
using System.Text.Json;

namespace EPiServer.ContentApi.Core.Configuration
{
    public class ContentApiOptions
    {
        public bool PreviewFeatures { get; private set; }

        public ContentApiOptions UsePreviewFeatures()
        {
            PreviewFeatures = true;
            return this;
        }
    }
}

namespace EPiServer.ContentDefinitionsApi
{
    public class ContentDefinitionsApiOptions
    {
        public string? AuthenticationScheme { get; set; }

        public bool PreviewFeatures { get; private set; }

        public ContentDefinitionsApiOptions UsePreviewFeatures()
        {
            PreviewFeatures = true;
            return this;
        }
    }
}

namespace EPiServer.ContentApi.Core.Serialization.Models
{
    public class ContentModelReference
    {
        public Guid? GuidValue { get; set; }

        public int? Id { get; set; }

        public string? ProviderName { get; set; }

        public string? Url { get; set; }
    }
}

namespace EPiServer.Shell.Web.Mvc
{
    public class JsonDataResult(object data) : IActionResult
    {
        public Task ExecuteResultAsync(ActionContext context)
        {
            var assembly = ((ControllerActionDescriptor)context.ActionDescriptor).ControllerTypeInfo.Assembly;
            var settings = context.HttpContext.RequestServices.GetRequiredService<IOptionsMonitor<JsonSerializerOptions>>().Get(assembly.FullName);
            return new JsonResult(data, settings).ExecuteResultAsync(context);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ContentApiServiceCollectionExtensions
    {
        public static IServiceCollection AddContentDefinitionsApi(this IServiceCollection services, string authenticationScheme, Action<ContentDefinitionsApiOptions> configure) =>
            services.Configure<ContentDefinitionsApiOptions>(o =>
            {
                o.AuthenticationScheme = authenticationScheme;
                configure(o);
            });

        public static IServiceCollection AddContentManagementApi(this IServiceCollection services, string authenticationScheme) =>
            services.AddAuthorization(o => o.AddPolicy("ContentManagementAuthorizationPolicy",
                p => p.AddAuthenticationSchemes(authenticationScheme).RequireAuthenticatedUser()));

        /// <summary>The OpenID Connect UI is not rebuilt: nothing is registered.</summary>
        public static IServiceCollection AddOpenIDConnectUI(this IServiceCollection services) => services;

        public static IServiceCollection ConfigureContentApiOptions(this IServiceCollection services, Action<ContentApiOptions> configure) =>
            services.Configure(configure);

        /// <summary>Registers the JSON settings of an assembly's controllers: camel case, then the caller's.</summary>
        public static IServiceCollection UseSystemTextJsonSerialization(this IServiceCollection services, Assembly assembly, Action<JsonSerializerOptions> configure) =>
            services.Configure<JsonSerializerOptions>(assembly.FullName, o =>
            {
                o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                configure(o);
            });
    }
}
