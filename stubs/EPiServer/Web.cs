/*
 * Stand-in for the CMS's web layer (EPiServer.Web, EPiServer.Web.Routing, EPiServer.Core.Routing),
 * which is not served here: the context mode and the routed content of the current request, content
 * URL generation that raises GeneratedUrl, and the content route. AddCms registers these with the
 * content, the CMS policies episerver:cmsedit and episerver:preview, and the initialization engine.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Framework.Initialization;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Collections.Specialized;

namespace EPiServer.Web
{
    public enum ContextMode
    {
        Default,
        Edit,
        Preview
    }

    public interface IContextModeResolver
    {
        ContextMode CurrentMode { get; }
    }

    /// <summary>Edit mode under /edit, Preview mode under /preview, Default mode elsewhere.</summary>
    public class ContextModeResolver(IHttpContextAccessor accessor) : IContextModeResolver
    {
        public ContextMode CurrentMode => accessor.HttpContext?.Request.Path switch
        {
            { } path when path.StartsWithSegments("/edit") => ContextMode.Edit,
            { } path when path.StartsWithSegments("/preview") => ContextMode.Preview,
            _ => ContextMode.Default
        };
    }
}

namespace EPiServer.Web.Routing
{
    public interface IEndpointRoutingExtension
    {
        void MapEndpoints(IEndpointRouteBuilder endpointRouteBuilder);
    }

    public interface IContentRouteHelper
    {
        IContent? Content { get; }
    }

    /// <summary>The content whose id the current route holds, or null.</summary>
    public class ContentRouteHelper(IHttpContextAccessor accessor, ContentStore store) : IContentRouteHelper
    {
        public IContent? Content =>
            int.TryParse(accessor.HttpContext?.GetRouteValue("id")?.ToString(), out var id) ? store.Find(new(id)) : null;
    }
}

namespace EPiServer.Core.Routing
{
    public class UrlGeneratorContext(ContentReference contentLink, UrlBuilder url)
    {
        public ContentReference ContentLink => contentLink;

        public UrlBuilder Url => url;
    }

    public class UrlGeneratorEventArgs(UrlGeneratorContext context) : EventArgs
    {
        public UrlGeneratorContext Context => context;
    }

    public interface IContentUrlGeneratorEvents
    {
        event EventHandler<UrlGeneratorEventArgs>? GeneratedUrl;
    }
}

namespace EPiServer
{
    /// <summary>A URL path and its query; the URL is read from the query collection as it stands.</summary>
    public class UrlBuilder(string path)
    {
        public NameValueCollection QueryCollection { get; } = new();

        public override string ToString() => QueryCollection.Count == 0 ? path : path + "?" + string.Join("&",
            QueryCollection.AllKeys.SelectMany(key => QueryCollection.GetValues(key)!
                .Select(value => $"{Uri.EscapeDataString(key!)}={Uri.EscapeDataString(value)}")));
    }

    /// <summary>Generates content URLs; GeneratedUrl handlers may edit each URL before it is returned.</summary>
    public class UrlResolver : IContentUrlGeneratorEvents
    {
        public event EventHandler<UrlGeneratorEventArgs>? GeneratedUrl;

        public string GetUrl(ContentReference contentLink)
        {
            var args = new UrlGeneratorEventArgs(new(contentLink, new UrlBuilder($"/content/{contentLink.ID}")));
            GeneratedUrl?.Invoke(this, args);
            return args.Context.Url.ToString();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmsServiceCollectionExtensions
    {
        /// <summary>Registers the CMS with its content; editors are the role WebEditors.</summary>
        public static IServiceCollection AddCms(this IServiceCollection services, IEnumerable<BasicContent> content)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(new ContentStore(content));
            services.AddSingleton<IContentLoader>(s => s.GetRequiredService<ContentStore>());
            services.AddSingleton<IContextModeResolver, ContextModeResolver>();
            services.AddSingleton<IContentRouteHelper, ContentRouteHelper>();
            services.AddSingleton<IContentAccessEvaluator, ContentAccessEvaluator>();
            services.AddSingleton<UrlResolver>();
            services.AddSingleton<IContentUrlGeneratorEvents>(s => s.GetRequiredService<UrlResolver>());
            services.AddHostedService<InitializationEngine>();
            return services.AddAuthorization(o =>
            {
                o.AddPolicy("episerver:cmsedit", p => p.RequireRole("WebEditors"));
                o.AddPolicy("episerver:preview", p => p.RequireRole("WebEditors"));
            });
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class CmsEndpointRouteBuilderExtensions
    {
        /// <summary>
        /// Maps the content route: /content/{id} in Default mode, /edit/content/{id} in Edit mode under
        /// episerver:cmsedit and /preview/content/{id} in Preview mode under episerver:preview. Each
        /// answers with the content's name and the URL generated for it.
        /// </summary>
        public static void MapContent(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet("/content/{id:int}", Render);
            endpoints.MapGet("/edit/content/{id:int}", Render).RequireAuthorization("episerver:cmsedit");
            endpoints.MapGet("/preview/content/{id:int}", Render).RequireAuthorization("episerver:preview");
        }

        private static IResult Render(IContentRouteHelper routeHelper, UrlResolver urlResolver) =>
            routeHelper.Content is { } content
                ? Results.Ok(new { content.Name, Url = urlResolver.GetUrl(content.ContentLink) })
                : Results.NotFound();
    }
}
