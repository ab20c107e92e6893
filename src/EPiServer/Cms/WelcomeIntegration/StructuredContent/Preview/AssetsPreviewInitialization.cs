/*
 * Hooks asset preview URL handling into CMS startup. As an initializable module it builds an
 * AssetsPreviewUrlHandler from located services and subscribes to the GeneratedUrl event, so every
 * content URL the CMS generates passes through the handler. Uninitialize detaches the same handler
 * and depends on Initialize having run first, because both fields are assigned only there.
 */
using EPiServer.Core.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.Preview
{
    [InitializableModule]
    internal class AssetsPreviewInitialization : IInitializableModule
    {
        private AssetsPreviewUrlHandler? _assetsPreviewUrlHandler;

        private IContentUrlGeneratorEvents? _contentUrlGeneratorEvents;

        public void Initialize(InitializationEngine context)
        {
            _assetsPreviewUrlHandler = new AssetsPreviewUrlHandler(
                context.Locate.Advanced.GetInstance<IContextModeResolver>(),
                context.Locate.Advanced.GetInstance<Microsoft.AspNetCore.Http.IHttpContextAccessor>(),
                context.Locate.Advanced.GetInstance<IContentLoader>());

            _contentUrlGeneratorEvents = context.Locate.Advanced.GetInstance<IContentUrlGeneratorEvents>();
            _contentUrlGeneratorEvents.GeneratedUrl += ContentUrlGeneratorEvents_GeneratedUrl;
        }

        public void Uninitialize(InitializationEngine context)
        {
            _contentUrlGeneratorEvents!.GeneratedUrl -= ContentUrlGeneratorEvents_GeneratedUrl;
        }

        private void ContentUrlGeneratorEvents_GeneratedUrl(object? sender, UrlGeneratorEventArgs e)
        {
            // The event args are passed on as they are, and the handler edits the URL held inside
            // them.
            _assetsPreviewUrlHandler!.Handle(e);
        }
    }
}
