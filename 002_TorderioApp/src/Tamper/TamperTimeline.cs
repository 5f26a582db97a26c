using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.Tamper;

/// <summary>
/// Spam protection that only fully runs against a TRUSTED clock. Under a bad clock this only
/// collapses near-identical repeats and otherwise returns true and counts the event —
/// trustedness must never suppress a real tamper report.
/// </summary>
public static class TamperTimeline
{
    private const int MaxEventsPer24Hours = 100;

    // Window for rejecting genuine rapid-fire repeats of the same tamper type
    private static readonly TimeSpan PerTypeWindow = TimeSpan.FromSeconds(60);

    // Near-identical-report collapse window, keyed per TamperType. While TrustedTime.IsClockTrusted
    // is false the per-type-per-minute spam protection above is off, and nothing else would
    // suppress an unbounded report flood from a tampering client.
    private static readonly TimeSpan IdenticalReportWindow = TimeSpan.FromSeconds(1);

    private static readonly object Gate = new();
    private static readonly Dictionary<TamperType, DateTime> LastTimestampByTamper = new();
    private static readonly Dictionary<TamperType, long> LastMonotonicMsByTamper = new();

    public static bool ShouldSend(TamperType tamperType, DateTime timestamp)
    {
        lock (Gate)
        {
            // The identical-report collapse window uses a monotonic clock rather than the caller's
            // timestamp, which is trivially spoofable under exactly the conditions this block exists for
            var nowMonotonicMs = Environment.TickCount64;

            // This collapse applies whether or not the clock is trusted. Because the test uses <=,
            // reports at 0 ms and 1000 ms collapse, while one at 1001 ms is sent.
            if (LastMonotonicMsByTamper.TryGetValue(tamperType, out var lastMonotonicMs)
                && nowMonotonicMs - lastMonotonicMs <= (long)IdenticalReportWindow.TotalMilliseconds)
            {
                AppLogger.Info($"Duplicate {tamperType.Kind} report within {IdenticalReportWindow.TotalSeconds:0}s collapsed");
                return false;
            }

            // Under an untrusted clock, the daily cap and the per-type minute window are both
            // skipped. Only the one-second collapse limits sending.
            if (!TrustedTime.IsClockTrusted)
            {
                MetricsCounter.IncrementTamperCount(timestamp);
                LastTimestampByTamper[tamperType] = timestamp;
                LastMonotonicMsByTamper[tamperType] = nowMonotonicMs;
                return true;
            }

            // The cap is checked before the per-type window. With 100 already counted, the next
            // report of any type returns false.
            if (MetricsCounter.GetTamperCount() >= MaxEventsPer24Hours)
            {
                AppLogger.Critical("Tamper limit reached for today");
                return false;
            }

            // Timestamps 60 s apart are dropped and 61 s apart are sent. A timestamp earlier than
            // the last one gives a negative gap, which is also dropped.
            if (LastTimestampByTamper.TryGetValue(tamperType, out var lastTimestamp)
                && timestamp - lastTimestamp <= PerTypeWindow)
            {
                AppLogger.Warning("Multiple " + tamperType.Kind + " events in the last minute");
                return false;
            }

            // State is updated only for reports that are sent, so rejected repeats never extend
            // either window.
            LastTimestampByTamper[tamperType] = timestamp;
            LastMonotonicMsByTamper[tamperType] = nowMonotonicMs;
            MetricsCounter.IncrementTamperCount(timestamp);
            return true;
        }
    }

    /// <summary>Drops in-memory throttling state.</summary>
    internal static void ResetForTesting()
    {
        lock (Gate)
        {
            // Only the per-type maps are cleared. The daily count kept by MetricsCounter is left
            // as it is.
            LastTimestampByTamper.Clear();
            LastMonotonicMsByTamper.Clear();
        }
    }
}
