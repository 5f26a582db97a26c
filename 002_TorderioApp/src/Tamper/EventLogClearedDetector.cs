using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Tamper
{
    /// <summary>
    /// Detects that the Windows <b>System</b> event log was cleared while
    /// Torderio was running.
    ///
    /// <para>
    /// A privileged user who suspects Torderio of recording their work
    /// hours will reflexively clear the event log afterwards. The clear is
    /// itself logged — as System event <c>104</c> ("The XXX log file was
    /// cleared") — so even a thorough clear leaves the clear itself
    /// detectable.
    /// </para>
    ///
    /// <para>
    /// The detector keeps a cursor (the newest System-log RecordId already
    /// accounted for) in a file under
    /// <see cref="BrandSettings.DetectorCursorDirectory"/>.
    /// On each check it reads System-log records newer than the cursor, counts
    /// event <c>104</c>, and reports one tamper event per clear. Only clears
    /// not seen on a previous check are reported.
    /// </para>
    ///
    /// <para>
    /// First run baselines the cursor to the current newest record and does
    /// NOT alert. A user who already cleared the log before first install or
    /// restore is an install-lifecycle event, not a tamper signal while
    /// Torderio was running.
    /// </para>
    ///
    /// <para>
    /// <b>False-positive guard (deliberate, mandatory).</b> The
    /// <c>WudfUsbccidDriver</c> provider also emits event 104 on normal
    /// boots. Unfiltered, the detector would alert on every boot. Those
    /// records are skipped explicitly below; do not remove the guard.
    /// </para>
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class EventLogClearedDetector
    {
        /// <summary>
        /// The event log whose clear is detected.
        /// </summary>
        private const string SystemLog = "System";

        /// <summary>
        /// Windows System event ID for "The X log file was cleared". The same
        /// ID with provider <c>WudfUsbccidDriver</c> is the false-positive we
        /// filter out.
        /// </summary>
        private const int ClearedEventId = 104;

        /// <summary>
        /// Provider name of the smart-card driver that emits a benign
        /// event 104 on boot. Ignored so the detector doesn't raise a
        /// tamper signal on every boot of such machines.
        /// </summary>
        private const string ExcludedProvider = "WudfUsbccidDriver";

        /// <summary>
        /// File name of the cursor under
        /// <see cref="BrandSettings.DetectorCursorDirectory"/>.
        /// </summary>
        private const string CursorFileName = ".eventlog_cleared_cursor";

        /// <summary>
        /// Reads new System-log records since the last seen RecordId, counts
        /// real "log cleared" events (event 104, not the driver
        /// false-positive), and calls <see cref="TampTamp.ReportTamperAsync"/>
        /// once per clear.
        ///
        /// Best-effort: any failure is warned, never thrown.
        /// </summary>
        public static async Task CheckAsync()
        {
            // Nothing escapes this method. Each failure is logged and the next call retries from
            // the same saved cursor.
            try
            {
                var cursorPath = ResolveCursorPath();
                // With no cursor path there is nowhere to keep the baseline, so this check is
                // skipped instead of reporting without one.
                if (cursorPath == null) return;

                var cursor = LoadCursor(cursorPath);
                long since;
                // A cursor file that is missing, unreadable or deserializes to null all land here
                // as "no baseline".
                if (cursor.LastRecordId is { } known)
                {
                    since = known;
                }
                else
                {
                    // First run: baseline to the current newest record and do
                    // NOT alert — an empty or already-cleared log at install
                    // time is not a detectable tamper event yet.
                    if (SystemLogCursor.NewestRecordId(SystemLog) is { } newest)
                    {
                        // If the newest record can't be read, nothing is saved, so the next check
                        // tries the baseline again instead of alerting.
                        SaveCursor(cursorPath, new Cursor(lastRecordId: newest));
                        AppLogger.Info(
                            $"EventLogClearedDetector: first run — cursor baselined at System record {newest}, nothing reported");
                    }
                    return;
                }

                // The scan cap means at most 200 records are counted per check, yet the cursor
                // still jumps to the newest one. Clears older than the first 200 records read are
                // never reported.
                var (maxSeen, newClearCount) = ScanAndCount(since);

                // Persist the new cursor before reporting, so a crash mid-report
                // can't re-fire the same clears on the next check.
                if (maxSeen != since)
                    SaveCursor(cursorPath, new Cursor(lastRecordId: maxSeen));

                // Each clear counted gets its own report. Three clears since the last check send
                // three reports, not one.
                if (newClearCount > 0)
                {
                    AppLogger.Critical(
                        $"EventLogClearedDetector: {newClearCount} new clear event(s) — reporting");
                    // One report per clear.
                    for (int i = 0; i < newClearCount; i++)
                        await TampTamp.ReportTamperAsync(new TamperType.EventLogCleared()).ConfigureAwait(false);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Quiet warning — the next check re-tries.
                AppLogger.Warning("EventLogClearedDetector: access denied to System log: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Deliberately catches everything, including report failures. The cursor has
                // already moved, so those clears are not re-reported.
                AppLogger.Error("EventLogClearedDetector: scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans System-log records newer than <paramref name="since"/> and
        /// returns the newest RecordId seen plus the number of real clear
        /// events (the driver false-positives filtered out). The query runs
        /// newest-first, so the scan stops the moment it reaches the cursor —
        /// an idle machine reads one record.
        /// </summary>
        private static (long maxSeen, int newClearCount) ScanAndCount(long since)
        {
            // The XPath filter returns only event 104 records. That makes maxSeen the newest 104
            // RecordId, not the newest record in the log.
            var query = new EventLogQuery(
                SystemLog,
                PathType.LogName,
                "*[System/EventID=" + ClearedEventId + "]")
            {
                ReverseDirection = true  // newest first; bail once past the cursor
            };

            long? maxSeen = null;
            int newClearCount = 0;
            // Hard cap on records inspected per check — a misconfigured or
            // hostile provider that logs millions of 104s can't wedge the
            // service.
            const int MaxEventsPerTick = 200;
            int examined = 0;

            using var reader = new EventLogReader(query);
            // A check reads at most 200 records. Records that end the loop, such as the one at the
            // cursor, count toward the 200 too.
            while (examined < MaxEventsPerTick)
            {
                EventRecord? record;
                try
                {
                    record = reader.ReadEvent();
                }
                catch (EventLogException ex)
                {
                    AppLogger.Warning("EventLogClearedDetector: ReadEvent threw: " + ex.Message);
                    break;
                }
                // A null record means the reader has run out of matching events.
                if (record is null) break;  // end of log
                examined++;

                using (record)
                {
                    // Records without a RecordId are skipped. They don't move the cursor and
                    // aren't counted as clears.
                    if (record.RecordId is not { } id) continue;
                    // Excluded-provider records still set maxSeen, so the cursor moves past them
                    // and they are never read again.
                    maxSeen ??= id;  // first record read is the newest
                    // RecordIds rise over time. In reverse order, the first id at or below the
                    // cursor means every remaining record was handled on an earlier check.
                    if (id <= since) break;  // reached the cursor high-water mark

                    if (string.Equals(record.ProviderName ?? "", ExcludedProvider,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Every 104 from a provider other than the excluded driver counts as a clear.
                    newClearCount++;
                }
            }

            // If nothing newer was read, returning since lets the caller see that the cursor did
            // not move and skip the write.
            return (maxSeen ?? since, newClearCount);
        }

        private static string? ResolveCursorPath()
        {
            // Creating the directory here is a harmless safety net for ordering.
            try
            {
                // CreateDirectory does nothing when the directory already exists, so calling it on
                // every check is cheap.
                Directory.CreateDirectory(BrandSettings.DetectorCursorDirectory);
                return Path.Combine(BrandSettings.DetectorCursorDirectory, CursorFileName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("EventLogClearedDetector: cannot prepare cursor path: " + ex.Message);
                return null;
            }
        }

        private static Cursor LoadCursor(string path)
        {
            // A missing file gives a Cursor with a null LastRecordId, which starts the first-run
            // baseline path.
            if (!File.Exists(path)) return new Cursor();
            try
            {
                // A corrupt or empty file also falls back to a fresh cursor. The next check then
                // re-baselines without alerting.
                return JsonSerializer.Deserialize<Cursor>(File.ReadAllBytes(path)) ?? new Cursor();
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"EventLogClearedDetector: cursor unreadable ({ex.Message}); treating as fresh");
                return new Cursor();
            }
        }

        private static void SaveCursor(string path, Cursor cursor)
        {
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(cursor);
                var tmp = path + ".tmp";
                // The cursor goes to a temp file first and is then moved over the real one. A
                // crash mid-write leaves the old cursor intact, never a half-written file.
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The next check then rescans from the old cursor
                // and may report the same clears again.
                AppLogger.Error("EventLogClearedDetector: cursor save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Newest System-log RecordId the service has already accounted for.
        /// A null LastRecordId means "no baseline yet" and triggers the
        /// first-run baseline path rather than an alerting scan.
        /// </summary>
        private sealed class Cursor
        {
            /// <summary>
            /// This JSON name is the on-disk format. Renaming it would make existing cursor files
            /// read as null and trigger a re-baseline.
            /// </summary>
            [JsonPropertyName("lastRecordId")]
            public long? LastRecordId { get; set; }

            public Cursor() { }

            public Cursor(long? lastRecordId) => LastRecordId = lastRecordId;
        }
    }
}
