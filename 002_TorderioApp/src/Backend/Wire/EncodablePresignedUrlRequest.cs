using System.Text.Json.Serialization;

namespace Torderio.App.Backend.Wire;

/// <summary>Request body for presigned upload URLs.</summary>
public sealed class EncodablePresignedUrlRequest
{
    /// <summary>
    /// Explicit wire name keeps the "UUID" capitalisation, which the default naming would not
    /// produce.
    /// </summary>
    [JsonPropertyName("deviceUUID")] public string DeviceUuid { get; set; } = "";
    public List<EncodableImagesItem> Images { get; set; } = new();
    /// <summary>
    /// Defaults to 2, so every request states the version unless a caller overrides it.
    /// </summary>
    public int RequestVersion { get; set; } = 2;
}

/// <summary>Response body of a batched presigned URL request.</summary>
public sealed class DecodableBatchPresignedUrlResponse
{
    public List<DecodablePresignedUrlResponse> Images { get; set; } = new();
}
