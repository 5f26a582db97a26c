using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.DataSync;

/// <summary>Queues tamper rows for upload. Failures reach the caller.</summary>
public sealed class TamperManager
{
    public static TamperManager Shared { get; } = new();

    public async Task<TamperItem> RecordAsync(string message)
    {
        var item = new TamperItem
        {
            TamperMessage = message,
            AppVersion = BrandSettings.Version,
            Timestamp = Timestamper.GetTimestamp(),
            DeviceUuid = GlobalSettings.GetDeviceUUID(),
        };
        using (var ctx = AppDb.CreateContext())
        {
            ctx.Tampers.Add(item);
            await ctx.SaveChangesAsync().ConfigureAwait(false);
        }
        AppLogger.Warning("Tamper recorded: " + message);
        return item;
    }
}
