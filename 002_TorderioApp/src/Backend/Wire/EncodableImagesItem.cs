using Torderio.App.DataSync;

namespace Torderio.App.Backend.Wire;

/// <summary>One image of a presigned-URL request: its id and capture metadata, never its bytes.</summary>
public sealed class EncodableImagesItem
{
    public string Id { get; set; } = "";
    public double ImageRatio { get; set; }
    public long TakenAt { get; set; }
    public long Duration { get; set; }

    public static EncodableImagesItem From(ImagesItem item) => new()
    {
        Id = item.ItemIdentifier,
        ImageRatio = item.ImageRatio,
        TakenAt = item.TakenAt,
        Duration = item.Duration,
    };
}
