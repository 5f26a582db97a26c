using System.ComponentModel.DataAnnotations.Schema;

namespace Torderio.App.DataSync;

/// <summary>A recorded event (see <see cref="EventType"/>) waiting for upload.</summary>
[Table("eventsItem")]
public sealed class EventsItem
{
    public int Id { get; set; }
    public string EventType { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Risk { get; set; } = "";
    public bool Encrypted { get; set; }
    /// <summary>Unix ms.</summary>
    public long Timestamp { get; set; }
    public string? DeviceUuid { get; set; }
    public string SyncStatus { get; set; } = DataSync.SyncStatus.NotSynced;
}
