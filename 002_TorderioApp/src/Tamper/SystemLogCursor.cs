using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using Torderio.App.Logging;

namespace Torderio.App.Tamper;

/// <summary>
/// Newest-record lookup for an event log, used to baseline a fresh detector cursor rather than
/// replaying the log's history.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SystemLogCursor
{
    /// <summary>
    /// The highest current record id, read newest-first. Null when the log is empty or unreadable —
    /// a caller baselining a fresh cursor then just waits for the next real event rather than
    /// treating everything as new.
    /// </summary>
    public static long? NewestRecordId(string logName)
    {
        try
        {
            // "*" matches every event. Reading in reverse makes the first record the newest.
            var query = new EventLogQuery(logName, PathType.LogName, "*")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            using var record = reader.ReadEvent();
            // ReadEvent returns null on an empty log, which comes back here as null.
            return record?.RecordId;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SystemLogCursor: could not read the newest {logName} record: {ex.Message}");
            return null;
        }
    }
}
