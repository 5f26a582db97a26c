/*
 * Counts events inside a rolling window, one list per counter kind, by storing each event's Unix
 * millisecond timestamp in a long array in GlobalSettings. Each read and each append runs under
 * one lock, so their read-modify-write of a list cannot lose an entry to a concurrent call. The
 * window's cutoff comes from TrustedTime.Now, while appended timestamps come from the caller, so a
 * caller time already outside the window is stored and then dropped on the next prune.
 */
using System.Linq;
using Torderio.App.Utils;

namespace Torderio.App.Settings;

/// <summary>
/// Rolling event counters stored in <see cref="GlobalSettings"/> as lists of
/// Unix millisecond timestamps. Entries older than 24h are pruned on every
/// read and write.
/// </summary>
public static class MetricsCounter
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);
    /// <summary>
    /// Guards the read-modify-write of the lists; it is separate from the lock inside
    /// GlobalSettings, which only covers loading and saving the file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// These strings are the settings keys the lists are stored under, so renaming one orphans the
    /// counts already on disk.
    /// </summary>
    private const string TamperCountListKey = "tamperCountList";
    private const string ImageCountListKey = "imageCountList";
    private const string HighRiskImageCountListKey = "highRiskImageCountList";
    private const string EventCountListKey = "eventCountList";
    private const string HighRiskEventCountListKey = "highRiskEventCountList";
    private const string WebsiteVisitCountListKey = "websiteVisitCountList";
    private const string AppsUsedCountListKey = "appsUsedCountList";

    public static int GetTamperCount() => CountPruned(TamperCountListKey);
    public static int GetImageCount() => CountPruned(ImageCountListKey);
    public static int GetHighRiskImageCount() => CountPruned(HighRiskImageCountListKey);
    public static int GetEventCount() => CountPruned(EventCountListKey);
    public static int GetHighRiskEventCount() => CountPruned(HighRiskEventCountListKey);
    public static int GetWebsiteVisitCount() => CountPruned(WebsiteVisitCountListKey);
    public static int GetAppsUsedCount() => CountPruned(AppsUsedCountListKey);

    /// <summary>
    /// The timestamp is turned into a DateTimeOffset with zero offset; a DateTime of Local kind
    /// throws there unless the machine's local offset is zero.
    /// </summary>
    public static void IncrementTamperCount(DateTime timestampUtc) => AppendPruned(TamperCountListKey, timestampUtc);
    public static void IncrementImageCount(DateTime timestampUtc) => AppendPruned(ImageCountListKey, timestampUtc);
    public static void IncrementHighRiskImageCount(DateTime timestampUtc) => AppendPruned(HighRiskImageCountListKey, timestampUtc);
    public static void IncrementEventCount(DateTime timestampUtc) => AppendPruned(EventCountListKey, timestampUtc);
    public static void IncrementHighRiskEventCount(DateTime timestampUtc) => AppendPruned(HighRiskEventCountListKey, timestampUtc);
    public static void IncrementWebsiteVisitCount(DateTime timestampUtc) => AppendPruned(WebsiteVisitCountListKey, timestampUtc);
    public static void IncrementAppsUsedCount(DateTime timestampUtc) => AppendPruned(AppsUsedCountListKey, timestampUtc);

    /// <summary>
    /// Even a read can rewrite the settings file, because pruning saves the shortened list whenever
    /// an entry has expired.
    /// </summary>
    private static int CountPruned(string key)
    {
        lock (Gate)
        {
            return PruneLocked(key).Length;
        }
    }

    private static void AppendPruned(string key, DateTime timestampUtc)
    {
        lock (Gate)
        {
            // Example: with kept entries [t1, t2], the new timestamp is added to give [t1, t2,
            // t3], which is written back as one array.
            var kept = PruneLocked(key).ToList();
            kept.Add(new DateTimeOffset(timestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());
            GlobalSettings.SetLongArray(key, kept.ToArray());
        }
    }

    /// <summary>Caller must hold <see cref="Gate"/>.</summary>
    private static long[] PruneLocked(string key)
    {
        var existing = GlobalSettings.GetLongArray(key);
        if (existing.Length == 0) return existing;

        // The cutoff is 24 hours before the trusted current time in Unix milliseconds; an entry
        // exactly at the cutoff is kept because the filter uses >=.
        var cutoffMs = new DateTimeOffset(TrustedTime.Now - Window, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var kept = existing.Where(ms => ms >= cutoffMs).ToArray();

        // The list is written back only when something expired, which avoids a file rewrite on
        // every read.
        if (kept.Length != existing.Length)
            GlobalSettings.SetLongArray(key, kept);
        return kept;
    }

    /// <summary>
    /// Drops every metric entry older than <paramref name="cutoffUtc"/> across
    /// every counter list and returns how many entries were dropped.
    /// </summary>
    public static int DropBefore(DateTime cutoffUtc)
    {
        // Example: if one list holds 5 entries with 2 before the cutoff and another holds 3 with 1
        // before it, both are rewritten and 3 is returned.
        var cutoffMs = new DateTimeOffset(cutoffUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var totalDropped = 0;
        lock (Gate)
        {
            foreach (var key in AllKeys)
            {
                var existing = GlobalSettings.GetLongArray(key);
                if (existing.Length == 0) continue;
                var kept = existing.Where(ms => ms >= cutoffMs).ToArray();
                if (kept.Length != existing.Length)
                {
                    totalDropped += existing.Length - kept.Length;
                    GlobalSettings.SetLongArray(key, kept);
                }
            }
        }
        return totalDropped;
    }

    /// <summary>
    /// DropBefore and ClearAllForTesting iterate only these keys, so a new counter key must also be
    /// added here to be included in them.
    /// </summary>
    private static readonly string[] AllKeys = new[]
    {
        TamperCountListKey,
        ImageCountListKey,
        HighRiskImageCountListKey,
        EventCountListKey,
        HighRiskEventCountListKey,
        WebsiteVisitCountListKey,
        AppsUsedCountListKey,
    };

    /// <summary>Test-only — wipes every counter list.</summary>
    internal static void ClearAllForTesting()
    {
        // Stores empty arrays rather than removing the keys, so afterwards every count reads 0.
        lock (Gate)
        {
            foreach (var key in AllKeys)
                GlobalSettings.SetLongArray(key, Array.Empty<long>());
        }
    }
}
