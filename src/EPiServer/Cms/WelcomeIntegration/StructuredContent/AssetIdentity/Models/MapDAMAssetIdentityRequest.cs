namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity.Models;

/// <summary>
/// Represents the data for the mapping request
/// </summary>
public record MapDAMAssetIdentityRequest
{
    /// <summary>
    /// Gets or sets the dam asset url
    /// </summary>
    public string? AssetUrl { get; set; }

    /// <summary>
    /// Gets or sets the media title if any.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the media mimeType if any.
    /// </summary>
    public string? MimeType { get; set; }
}
