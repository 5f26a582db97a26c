namespace Torderio.App.DataSync;

/// <summary>
/// Result of one upload attempt, deciding whether a queued row is deleted, quarantined or kept for
/// retry.
/// </summary>
public enum UploadOutcomeKind
{
    /// <summary>Server accepted the row. Safe to delete locally and advance counters.</summary>
    Uploaded,
    /// <summary>Server definitively rejected this row (signature, 4xx...). Do not retry; log + quarantine.</summary>
    Rejected,
    /// <summary>Server unreachable / 5xx / timeout. Leave local queue alone and retry later.</summary>
    NoAnswer,
}
