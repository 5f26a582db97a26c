using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Tamper;

/// <summary>
/// Catches the one tamper the running client structurally cannot detect: a boot into Windows safe
/// mode. The tampering process dies before it can report anything, so detection has to happen on
/// the way back UP — this reads the System log for kernel boot-start events (Event ID 12) whose
/// BootMode is non-zero, i.e. a safe-mode boot.
///
/// <para><b>Cursor.</b> A per-machine <see cref="Cursor"/> file holds the newest System-log
/// record id already counted. A fresh cursor is baselined to the current newest record and reports
/// nothing (so switching a device over to this build does not fabricate a tamper for last week's
/// safe-mode boot), and any missing or unreadable cursor also degrades to "baseline, report
/// nothing".</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class SafeModeDetector
{
    private const string SystemLog = "System";

    /// <summary>Event ID 12 — Kernel-General "The operating system started", which carries the BootMode data item.</summary>
    private const int BootEventId = 12;

    private const string ExpectedProvider = "Microsoft-Windows-Kernel-General";

    private const string CursorFileName = ".safemode_cursor";

    /// <summary>
    /// Never throws: every failure is logged and the check simply ends, so a caller can fire it on
    /// every start without guarding it.
    /// </summary>
    public static async Task CheckAsync()
    {
        try
        {
            var cursorPath = ResolveCursorPath();
            if (cursorPath == null) return;

            // A missing or corrupt cursor file loads as a cursor with no id, which sends this run
            // down the baseline path instead of a scan.
            var stored = LoadCursor(cursorPath).LastRecordId;
            long since;
            if (stored.HasValue)
            {
                since = stored.Value;
            }
            else
            {
                // First run on this machine: baseline to "now" and report nothing
                var newest = SystemLogCursor.NewestRecordId(SystemLog);
                // When the log is empty or unreadable, nothing is written, so the next run tries
                // to baseline again rather than scanning from an invented position.
                if (newest.HasValue)
                {
                    SaveCursor(cursorPath, new Cursor(newest.Value));
                    AppLogger.Info($"SafeModeDetector: first run — cursor baselined at System record {newest.Value}, nothing reported");
                }
                return;
            }

            var (newestRecordId, safeModeBoots) = ScanAndCollect(since);

            // The cursor is rewritten only when it moved, so a run with no new boot events leaves
            // the file untouched.
            if (newestRecordId != since)
                SaveCursor(cursorPath, new Cursor(newestRecordId));

            if (safeModeBoots.Count > 0)
            {
                AppLogger.Critical($"SafeModeDetector: {safeModeBoots.Count} new safe-mode boot(s) — reporting");
                // One report per safe-mode boot, sent one after another in scan order (newest
                // first).
                foreach (var when in safeModeBoots)
                {
                    await TampTamp.ReportTamperAsync(new TamperType.SafeMode(1, when)).ConfigureAwait(false);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLogger.Warning("SafeModeDetector: access denied to System log: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLogger.Error("SafeModeDetector: scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads boot events newer than <paramref name="since"/>, newest-first.
    /// Returns the highest record id seen (falling back to <paramref name="since"/> when the log is
    /// empty past it) and the safe-mode boot times found.
    /// </summary>
    private static (long newestRecordId, List<DateTime> safeModeBoots) ScanAndCollect(long since)
    {
        var query = new EventLogQuery(SystemLog, PathType.LogName, $"*[System/EventID={BootEventId}]")
        {
            // Newest first so the scan stops at the cursor instead of walking the whole channel
            ReverseDirection = true
        };

        long? newest = null;
        var safeModeBoots = new List<DateTime>();
        var scanned = 0;

        using var reader = new EventLogReader(query);
        // At most 200 records are read per scan. If more than 200 boot events are newer than the
        // cursor, the older ones are never examined, yet the cursor still advances to the newest
        // id.
        while (scanned < 200)
        {
            EventRecord? record;
            try
            {
                record = reader.ReadEvent();
            }
            catch (EventLogException ex)
            {
                AppLogger.Warning("SafeModeDetector: ReadEvent threw: " + ex.Message);
                break;
            }

            if (record == null) break;
            scanned++;

            using (record)
            {
                // A record without an id is skipped and cannot become the new cursor.
                if (record.RecordId is not { } rid) continue;
                // Reading is newest-first, so the first id seen is the highest one, and ??= keeps
                // it.
                newest ??= rid;

                // Everything from here on is at or below the cursor and was already counted on an
                // earlier run.
                if (rid <= since) break;

                // Guard against a reader that ignores the XPath filter — only the kernel's
                // boot-start event should be trusted for this
                if (!(record.ProviderName ?? "").Equals(ExpectedProvider, StringComparison.OrdinalIgnoreCase)) continue;

                var (safeBoot, startTime) = ParseBootEventXml(record.ToXml());
                if (safeBoot)
                    safeModeBoots.Add(startTime ?? DateTime.UtcNow);
            }
        }

        return (newest ?? since, safeModeBoots);
    }

    /// <summary>
    /// Pulls BootMode and StartTime out of an event's rendered XML. EventData has an unnamed Data
    /// element or elements in an unspecified order, so both have to be located by their Name
    /// attribute rather than by position.
    /// </summary>
    internal static (bool safeModeBoot, DateTime? startTime) ParseBootEventXml(string rawXml)
    {
        var doc = new XmlDocument();
        try
        {
            doc.LoadXml(rawXml);
        }
        catch (XmlException ex)
        {
            AppLogger.Warning("SafeModeDetector: malformed event XML: " + ex.Message);
            return (false, null);
        }

        var dataNodes = doc.GetElementsByTagName("Data");
        var safeModeBoot = false;
        DateTime? startTime = null;

        for (var i = 0; i < dataNodes.Count; i++)
        {
            var node = dataNodes[i];
            // Data elements with no Name attribute cannot be told apart, so they are ignored.
            var name = node?.Attributes?["Name"]?.Value;
            if (name == null) continue;

            var value = node!.InnerText;
            switch (name)
            {
                case "BootMode":
                    // BootMode is non-zero when the boot was anything but a normal (0) boot
                    safeModeBoot = !string.IsNullOrEmpty(value) && value != "0";
                    break;

                case "StartTime":
                    // ISO 8601 with a fractional-seconds part; normalise to UTC
                    if (DateTime.TryParse(value,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal
                            | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var parsed))
                    {
                        // A value without an offset is taken as UTC. A value with an offset is
                        // shifted to UTC, so +02:00 moves back two hours.
                        startTime = parsed;
                    }
                    break;
            }
        }

        return (safeModeBoot, startTime);
    }

    private static string? ResolveCursorPath()
    {
        try
        {
            // A failure here returns null, and CheckAsync then skips the whole check for this run.
            Directory.CreateDirectory(BrandSettings.DetectorCursorDirectory);
            return Path.Combine(BrandSettings.DetectorCursorDirectory, CursorFileName);
        }
        catch (Exception ex)
        {
            AppLogger.Error("SafeModeDetector: cannot prepare cursor path: " + ex.Message);
            return null;
        }
    }

    private static Cursor LoadCursor(string path)
    {
        if (!File.Exists(path)) return new Cursor();

        try
        {
            return JsonSerializer.Deserialize<Cursor>(File.ReadAllBytes(path)) ?? new Cursor();
        }
        catch (Exception ex)
        {
            // A corrupt cursor baselines afresh rather than being replayed
            AppLogger.Warning("SafeModeDetector: cursor unreadable (" + ex.Message + "); treating as fresh");
            return new Cursor();
        }
    }

    private static void SaveCursor(string path, Cursor cursor)
    {
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(cursor);
            // Writing to a temp file and then moving it over the cursor means an interrupted write
            // leaves the old cursor intact. A half-written cursor would read as corrupt and force
            // a silent rebaseline.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Error("SafeModeDetector: cursor save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The fixed JSON name keeps the cursor file readable regardless of serializer naming options.
    /// </summary>
    private sealed class Cursor(long? lastRecordId = null)
    {
        [System.Text.Json.Serialization.JsonPropertyName("lastRecordId")]
        public long? LastRecordId { get; set; } = lastRecordId;
    }
}
