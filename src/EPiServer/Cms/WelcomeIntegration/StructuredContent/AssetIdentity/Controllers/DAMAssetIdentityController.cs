/*
 * Maps an external asset URL to local content for the content management API. Map checks that the
 * request carries an absolute URL with an authority, packs the title and a type derived from the
 * MIME type into JSON metadata, and asks IDAMAssetIdentityResolver for the identity, passing true
 * as the last argument. Invalid input or a null identity returns 400 with the reason in
 * ModelState. Otherwise the asset URL and a content reference built from the identity are returned
 * as JSON.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Models;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Shell.Web.Mvc;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Controllers
{
    public class DAMAssetIdentityController : ControllerBase
    {
        /// <summary>
        /// AssetIdentityEndpointRoutingExtension maps this route, so changing it changes the public
        /// endpoint.
        /// </summary>
        public const string Route = "api/episerver/v3.0/contentmanagement/damidentities";

        private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;

        public DAMAssetIdentityController(IDAMAssetIdentityResolver damAssetIdentityResolver)
        {
            _damAssetIdentityResolver = damAssetIdentityResolver;
        }

        [HttpPost]
        public IActionResult Map([FromBody] MapDAMAssetIdentityRequest mapDAMAssetIdentityRequest)
        {
            if (string.IsNullOrEmpty(mapDAMAssetIdentityRequest.AssetUrl))
            {
                ModelState.AddModelError(nameof(MapDAMAssetIdentityRequest.AssetUrl), $"'{nameof(MapDAMAssetIdentityRequest.AssetUrl)}' must be specified");
                return BadRequest(ModelState);
            }

            // This is still not bulletproof since it could be domain??CDN path?assets| path and still not valid for Welcome Photo Service
            if (!Uri.TryCreate(mapDAMAssetIdentityRequest.AssetUrl, UriKind.Absolute, out var assetUri) || string.IsNullOrEmpty(assetUri.Authority))
            {
                // The authority check matters because on some platforms a rooted path such as
                // /a.jpg parses as an absolute file URI with an empty authority.
                ModelState.AddModelError(nameof(MapDAMAssetIdentityRequest.AssetUrl), $"'{nameof(MapDAMAssetIdentityRequest.AssetUrl)}' must be an absolute url");
                return BadRequest(ModelState);
            }

            var damMetadata = new DAMMetadata(mapDAMAssetIdentityRequest.Title, MapAssetType(mapDAMAssetIdentityRequest.MimeType));
            var damAssetIdentity = _damAssetIdentityResolver.Get(new Uri(mapDAMAssetIdentityRequest.AssetUrl), JsonSerializer.Serialize(damMetadata), true);

            if (damAssetIdentity is null)
            {
                ModelState.AddModelError(nameof(damAssetIdentity.ContentGuid), $"'{nameof(damAssetIdentity.ContentGuid)}' must have a value");
                return BadRequest(ModelState);
            }

            return new JsonDataResult(new ExternalDAMAssetIdentity(damAssetIdentity.DAMAssetUri.ToString(),
                new ContentModelReference
                {
                    GuidValue = damAssetIdentity.ContentGuid,
                    Id = damAssetIdentity.ContentLink.ID,
                    ProviderName = damAssetIdentity.ContentLink.ProviderName,
                    Url = damAssetIdentity.DAMAssetUri.ToString()
                }));
        }

        /// <summary>
        /// The match is a case-insensitive prefix test. For example, image/png and IMAGE/JPEG give
        /// Image and video/mp4 gives Video, while application/pdf or a null MIME type falls through
        /// to Asset.
        /// </summary>
        private static DAMAssetType MapAssetType(string? mimeType)
        {
            if (mimeType != null)
            {
                if (mimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                {
                    return DAMAssetType.Image;
                }

                if (mimeType.StartsWith("video", StringComparison.OrdinalIgnoreCase))
                {
                    return DAMAssetType.Video;
                }
            }

            return DAMAssetType.Asset;
        }
    }
}
