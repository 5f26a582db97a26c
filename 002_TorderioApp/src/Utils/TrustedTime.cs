using System.Text.Json;
using System.Text.Json.Serialization;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Utils;

/// <summary>
/// A UTC clock that the user cannot move: the last time a backend call succeeded, carried forward
/// by the monotonic uptime counter. The anchor is kept in <c>.time_anchor</c> and honoured only in
/// the boot that wrote it. A fresh install trusts the wall clock until proven otherwise; an anchor
/// from another boot, or a wall clock that drifts away from the anchor, makes the clock untrusted
/// until the next successful backend call.
/// </summary>
public static class TrustedTime
{
    /// <summary>Wall clock vs anchor difference that counts as a clock change.</summary>
    private static readonly TimeSpan DriftThreshold = TimeSpan.FromSeconds(120);

    /// <summary>Boot times computed at different moments differ by clock jitter; more means another boot.</summary>
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromSeconds(60);

    private static readonly object Gate = new();
    private static long _anchorUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static long _anchorUptimeMs = Environment.TickCount64;
    private static bool _anchorFromServer;
    private static bool _trusted = true;
    private static bool _initialized;

    public static string? AnchorFilePathOverrideForTesting { get; set; }

    private static string AnchorFilePath => AnchorFilePathOverrideForTesting
        ?? Path.Combine(BrandSettings.DevProfileDirectory ?? BrandSettings.LocalAppDataDirectory, ".time_anchor");

    public static DateTime Now
    {
        get
        {
            lock (Gate)
            {
                var ms = _anchorUtcMs + (Environment.TickCount64 - _anchorUptimeMs);
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            }
        }
    }

    public static bool IsClockTrusted { get { lock (Gate) return _trusted; } }

    public static void Initialize()
    {
        lock (Gate)
        {
            if (_initialized) return;
            _initialized = true;
            var path = AnchorFilePath;
            if (!File.Exists(path))
            {
                AppLogger.Info("TrustedTime: no anchor yet — trusting the wall clock");
                return;
            }
            try
            {
                var saved = JsonSerializer.Deserialize<Anchor>(File.ReadAllText(path))
                    ?? throw new JsonException("empty anchor");
                if (Math.Abs(saved.BootTimeUtcMs - CurrentBootTimeUtcMs()) <= SameBootTolerance.TotalMilliseconds)
                {
                    _anchorUtcMs = saved.AnchorUtcMs;
                    _anchorUptimeMs = saved.UptimeMs;
                    _anchorFromServer = true;
                    AppLogger.Info("TrustedTime: anchor from this boot restored — clock trusted");
                    return;
                }
                AppLogger.Warning("TrustedTime: anchor is from another boot — clock untrusted until the next backend call");
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"TrustedTime: anchor unreadable ({ex.Message}) — clock untrusted until the next backend call");
            }
            _trusted = false;
        }
    }

    /// <summary>Re-anchors at the current UTC time after the backend answered, and trusts the clock.</summary>
    public static void RecordSuccessfulAwsCall()
    {
        lock (Gate)
        {
            if (!_trusted) AppLogger.Info("TrustedTime: backend call succeeded — clock trusted again");
            _anchorUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _anchorUptimeMs = Environment.TickCount64;
            _anchorFromServer = true;
            _trusted = true;
            PersistAnchor();
        }
    }

    /// <summary>
    /// Compares the wall clock with the anchored time after the OS reports a clock change. Returns
    /// true when that changes whether the clock is trusted.
    /// </summary>
    public static bool HandleClockChanged()
    {
        lock (Gate)
        {
            var driftMs = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                                   - (_anchorUtcMs + (Environment.TickCount64 - _anchorUptimeMs)));
            if (driftMs > DriftThreshold.TotalMilliseconds)
            {
                if (!_trusted) return false;
                _trusted = false;
                AppLogger.Critical($"TrustedTime: clock drift of ~{driftMs / 1000}s detected — switching to untrusted mode");
                return true;
            }
            AppLogger.Info($"TrustedTime: clock change within threshold ({driftMs / 1000}s) — clock trusted");
            if (_trusted || !_anchorFromServer) return false;
            _trusted = true;
            return true;
        }
    }

    public static void ResetForTesting()
    {
        lock (Gate)
        {
            _anchorUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _anchorUptimeMs = Environment.TickCount64;
            _anchorFromServer = false;
            _trusted = true;
            _initialized = false;
        }
    }

    private static long CurrentBootTimeUtcMs() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;

    /// <summary>Written through a <c>.tmp</c> sibling and moved over the anchor. Caller holds <see cref="Gate"/>.</summary>
    private static void PersistAnchor()
    {
        var path = AnchorFilePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Anchor(_anchorUtcMs, _anchorUptimeMs, CurrentBootTimeUtcMs())));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"TrustedTime: could not save the anchor: {ex.Message}");
        }
    }

    private sealed record Anchor(
        [property: JsonPropertyName("anchorUtcMs")] long AnchorUtcMs,
        [property: JsonPropertyName("uptimeMs")] long UptimeMs,
        [property: JsonPropertyName("bootTimeUtcMs")] long BootTimeUtcMs);
}
