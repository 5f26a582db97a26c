using System.ComponentModel.DataAnnotations.Schema;

namespace Torderio.App.DataSync;

/// <summary>A recorded tamper waiting for upload; mirrors the wire's EncodableTamperItem.</summary>
[Table("tamperItem")]
public sealed class TamperItem
{
    public int Id { get; set; }
    public string TamperMessage { get; set; } = "";
    public bool Encrypted { get; set; }
    public string AppVersion { get; set; } = "";
    /// <summary>Unix ms.</summary>
    public long Timestamp { get; set; }
    public string? DeviceUuid { get; set; }
    public string SyncStatus { get; set; } = DataSync.SyncStatus.NotSynced;
}
