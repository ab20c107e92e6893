using EPiServer.ContentApi.Core.Serialization.Models;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Models;

/// <summary>
/// Represents the asset identity resolved
/// </summary>
/// <param name="AssetUrl">DAM asset url</param>
/// <param name="ContentLink">Corresponding local content link</param>
public record ExternalDAMAssetIdentity(string AssetUrl, ContentModelReference ContentLink);
