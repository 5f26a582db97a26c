namespace Torderio.App.Backend.Wire;

/// <summary>One event of a telemetry batch, as recorded in the local event row.</summary>
public sealed class EncodableEventsItem
{
    public string EventType { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Risk { get; set; } = "";
    public bool Encrypted { get; set; }
    public long Timestamp { get; set; }
}
