namespace Torderio.App.Backend.Wire;

/// <summary>Presigned upload URLs for one image and its thumbnail.</summary>
public sealed class DecodablePresignedUrlResponse
{
    public string Id { get; set; } = "";
    /// <summary>Unix ms after which the URLs no longer accept an upload.</summary>
    public long ExpiresAt { get; set; }
    public string Url { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
}
