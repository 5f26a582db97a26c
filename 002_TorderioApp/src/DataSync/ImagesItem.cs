using System.ComponentModel.DataAnnotations.Schema;

namespace Torderio.App.DataSync;

/// <summary>A captured screenshot waiting for upload. AppName and AppDetails came later and may be null.</summary>
[Table("imagesItem")]
public sealed class ImagesItem
{
    public int Id { get; set; }
    public string ItemIdentifier { get; set; } = "";
    public double ImageRatio { get; set; }
    /// <summary>Unix ms.</summary>
    public long TakenAt { get; set; }
    public byte[] ImageData { get; set; } = [];
    public byte[] ThumbnailData { get; set; } = [];
    public long Duration { get; set; }
    /// <summary>Registration the row was captured under; null before registration.</summary>
    public string? DeviceUuid { get; set; }
    public string SyncStatus { get; set; } = DataSync.SyncStatus.NotSynced;
    public string? AppName { get; set; }
    public string? AppDetails { get; set; }
}
