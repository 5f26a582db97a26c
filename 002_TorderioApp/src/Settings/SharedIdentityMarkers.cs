using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Settings;

/// <summary>
/// Pointer to a pending registration: the email the user registered with,
/// the device name, and the UTC time the marker was written.
/// </summary>
public sealed class RegistrationPendingInfo
{
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("utc")]
    public DateTime Utc { get; init; }
}

/// <summary>
/// Every operation catches its own exceptions and only logs them, so callers never see a failure.
/// </summary>
public static class RegistrationPendingMarker
{
    /// <summary>Hard cap on how old a pending marker may be before we ignore it.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static void Write(string email, string deviceName)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BrandSettings.RegistrationPendingMarkerPath)!);
            var info = new RegistrationPendingInfo
            {
                Email = email,
                DeviceName = deviceName,
                Utc = DateTime.UtcNow,
            };
            // WriteAllText replaces any earlier marker, so only the latest pending registration is
            // kept.
            File.WriteAllText(BrandSettings.RegistrationPendingMarkerPath, JsonSerializer.Serialize(info, Json));
            AppLogger.Info($"RegistrationPendingMarker: wrote {BrandSettings.RegistrationPendingMarkerPath}");
        }
        catch (Exception ex)
        {
            // Callers cannot tell whether the write succeeded.
            AppLogger.Warning($"RegistrationPendingMarker: write failed: {ex.Message}");
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(BrandSettings.RegistrationPendingMarkerPath))
            {
                File.Delete(BrandSettings.RegistrationPendingMarkerPath);
                AppLogger.Info("RegistrationPendingMarker: cleared");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RegistrationPendingMarker: clear failed: {ex.Message}");
        }
    }

    /// <summary>Returns the parsed marker only if it exists and is still within <see cref="MaxAge"/>.</summary>
    public static RegistrationPendingInfo? TryReadFresh()
    {
        try
        {
            if (!File.Exists(BrandSettings.RegistrationPendingMarkerPath)) return null;
            var raw = File.ReadAllText(BrandSettings.RegistrationPendingMarkerPath);
            var info = JsonSerializer.Deserialize<RegistrationPendingInfo>(raw, Json);
            if (info is null) return null;
            // Ignore markers that are too old or dated more than an hour in the future.
            var age = DateTime.UtcNow - info.Utc;
            // Accepted ages run from minus one hour to plus 24 hours. A marker written 25 hours
            // ago returns null.
            if (age > MaxAge || age < -TimeSpan.FromHours(1)) return null;
            return info;
        }
        catch (Exception ex)
        {
            // Malformed JSON and IO errors both read as no marker.
            AppLogger.Debug($"RegistrationPendingMarker: unreadable ({ex.Message})");
            return null;
        }
    }
}
