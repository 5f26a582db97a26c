namespace Torderio.App.Backend.Wire;

/// <summary>Body of a telemetry batch sent to the backend.</summary>
public sealed class EncodableEventsBatch
{
    /// <summary>
    /// Start and end are plain longs; nothing here checks that start precedes end.
    /// </summary>
    public long StartTimestamp { get; set; }
    public long EndTimestamp { get; set; }
    public List<EncodableEventsItem> Events { get; set; } = new();
}

/// <summary>Tamper item riding a telemetry batch.</summary>
public sealed class EncodableTamperItem
{
    /// <summary>
    /// Flags whether the tamper message is encrypted; the app version is sent alongside.
    /// </summary>
    public bool Encrypted { get; set; }
    public string AppVersion { get; set; } = "";
    public string TamperMessage { get; set; } = "";
}
