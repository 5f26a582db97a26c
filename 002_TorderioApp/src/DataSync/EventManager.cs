using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.DataSync;

/// <summary>Queues event rows for upload. Failures reach the caller.</summary>
public sealed class EventManager
{
    public static EventManager Shared { get; } = new();

    /// <summary>Writes one row under the current registration and counts it for the 24 h counters.</summary>
    public async Task RecordAsync(string eventType, string title, string message, string risk, bool encrypted)
    {
        using (var ctx = AppDb.CreateContext())
        {
            ctx.Events.Add(new EventsItem
            {
                EventType = eventType,
                Title = title,
                Message = message,
                Risk = risk,
                Encrypted = encrypted,
                Timestamp = Timestamper.GetTimestamp(),
                DeviceUuid = GlobalSettings.GetDeviceUUID(),
            });
            await ctx.SaveChangesAsync().ConfigureAwait(false);
        }
        var now = TrustedTime.Now;
        MetricsCounter.IncrementEventCount(now);
        if (risk == "high-risk") MetricsCounter.IncrementHighRiskEventCount(now);
    }
}
