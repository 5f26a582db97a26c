using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Tamper;
using Serilog;

namespace Torderio.App.E2EE;

// Persisted key-store state: device identity, epoch, translog client
// state, reset flags and log-request bookkeeping.
public sealed class KeyStoreState
{
    /// <summary>
    /// Written into V on every new state, so stored data records the layout version it was saved
    /// with.
    /// </summary>
    public const int CurrentVersion = 3;

    public int V { get; set; } = CurrentVersion;
    public string? AccountId { get; set; }
    public string? DeviceId { get; set; }
    public string? Email { get; set; }
    public StoredKeyPair? DevSign { get; set; }
    public long? KeyEpoch { get; set; }
    public string? EpochPk { get; set; }
    public bool Revoked { get; set; }
    public int ActiveDeviceCount { get; set; }

    // Translog client state, persisted so it survives a cold start.
    public TranslogHead? TranslogHead { get; set; }
    /// <summary>
    /// JsonObject keeps translog entries as raw JSON, so fields this class does not model still
    /// survive a save.
    /// </summary>
    public List<JsonObject>? TranslogEntries { get; set; }

    // Last successful full refresh time.
    public DateTime? LastFullRefreshUtc { get; set; }

    public long? IdentityVersion { get; set; }
    public long? LastResetAt { get; set; }
    public bool ResetPending { get; set; }

    // Local choice about a reset.
    public bool ResetRejected { get; set; }

    /// <summary>
    /// Device clock at the moment the current reset was adopted.
    /// </summary>
    public DateTime? ResetAdoptedAt { get; set; }

    public bool ResetNoticeDismissed { get; set; }

    /// <summary>
    /// Derived from three fields and not stored, so it cannot fall out of sync with them after a
    /// load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Enrolled => DeviceId != null && EpochPk != null && AccountId != null;

    // Log-request idempotency: this device's done-set of handled
    // request ids. The ceiling is a flood guard; normal flow is
    // handled by the time-keyed prune in MarkLogRequestDone.
    public const int LogRequestsDoneCeiling = 1000;

    /// <summary>
    /// How long a request id stays in the done-set past its command's
    /// expiry.
    /// </summary>
    public static readonly TimeSpan LogRequestDoneGrace = TimeSpan.FromDays(1);

    /// <summary>
    /// The hold window applied after readmission.
    /// </summary>
    public static readonly TimeSpan LogRequestHoldAfterReadmission =
        TimeSpan.FromHours(72);

    public List<LogRequestDone>? LogRequestsDone { get; set; }
    public List<string>? LogRequestsRejected { get; set; }  // sig set, LRU

    /// <summary>
    /// The in-flight log-upload job, persisted so it survives a restart.
    /// </summary>
    public PendingLogUpload? PendingLogUpload { get; set; }

    /// <summary>
    /// A null id gives false rather than throwing. A null list also gives false.
    /// </summary>
    public bool IsLogRequestDone(string requestId)
        => requestId != null && LogRequestsDone?.Exists(d => d.RequestId == requestId) == true;

    public bool IsLogRequestRejected(string sig)
        => sig != null && LogRequestsRejected?.Contains(sig) == true;

    // IDs only.
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyCollection<string> LogRequestDoneIds
        => LogRequestsDone?.ConvertAll(d => d.RequestId) ?? new List<string>();

    public void MarkLogRequestDone(string requestId, long expiresAt, long nowMs)
    {
        LogRequestsDone ??= new List<LogRequestDone>();
        // Time-keyed prune: a row only goes once its command is past
        // expires_at plus the grace period.
        long cutoff = nowMs - (long)LogRequestDoneGrace.TotalMilliseconds;
        // Rows with ExpiresAt of 0 or less are never pruned by time. Example: with nowMs =
        // 200,000,000 the cutoff is 113,600,000, so a row expiring at 100,000,000 goes and one
        // expiring at 150,000,000 stays.
        LogRequestsDone.RemoveAll(d => d.ExpiresAt > 0 && d.ExpiresAt < cutoff);
        var existing = LogRequestsDone.Find(d => d.RequestId == requestId);
        // A duplicate id only extends its expiry and never shortens it, so the list keeps one row
        // per id.
        if (existing != null) { if (expiresAt > existing.ExpiresAt) existing.ExpiresAt = expiresAt; return; }
        else if (LogRequestsDone.Count >= LogRequestsDoneCeiling)
        {
            // Over the ceiling: drop the rows that expire earliest.
            LogRequestsDone.Sort((a, b) => a.ExpiresAt.CompareTo(b.ExpiresAt));
            // Trims to ceiling minus one, so the list holds exactly the ceiling after the add.
            // Example: at 1000 rows, 1 row is removed. Sorting also reorders the list by expiry.
            LogRequestsDone.RemoveRange(0, LogRequestsDone.Count - LogRequestsDoneCeiling + 1);
        }
        LogRequestsDone.Add(new LogRequestDone { RequestId = requestId, ExpiresAt = expiresAt });
    }

    public void MarkLogRequestRejected(string sig)
    {
        LogRequestsRejected ??= new List<string>();
        // Remove then re-add moves an existing signature to the end, so the end is the most
        // recently used and index 0 is evicted first.
        LogRequestsRejected.Remove(sig);
        LogRequestsRejected.Add(sig);
        while (LogRequestsRejected.Count > LogRequestsRejectedCap) LogRequestsRejected.RemoveAt(0);
    }
    /// <summary>
    /// With a cap of 32, adding a 33rd distinct signature evicts the one that has gone longest
    /// without being marked.
    /// </summary>
    public const int LogRequestsRejectedCap = 32;
}

/// <summary>
/// One done-set row. ExpiresAt is epoch-ms.
/// </summary>
public sealed class LogRequestDone
{
    public string RequestId { get; set; } = "";
    public long ExpiresAt { get; set; }
}

/// <summary>
/// A cross-launch upload job: ticket, the client-computed hash and the
/// stage reached so far.
/// </summary>
public sealed class PendingLogUpload
{
    /// <summary>
    /// Stage holds one of these two strings. A new job starts at StagePut.
    /// </summary>
    public const string StagePut = "put";
    public const string StageComplete = "complete";

    public string RequestId { get; set; } = "";
    public string Ticket { get; set; } = "";
    public long ExpiresAt { get; set; }
    // lowercase-hex sha256 of the deposited database bytes
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Stage { get; set; } = StagePut;

    // The press instant, persisted with the ticket so a restored upload
    // uses the same value.
    public long SinceMs { get; set; }

    /// <summary>
    /// Returns a copy and leaves this instance unchanged. Any new property must be added here too,
    /// or it is lost when the stage advances.
    /// </summary>
    public PendingLogUpload AtStage(string stage) => new()
    {
        RequestId = RequestId, Ticket = Ticket, ExpiresAt = ExpiresAt,
        Sha256 = Sha256, Size = Size, Stage = stage, SinceMs = SinceMs
    };
}

public sealed class StoredKeyPair
{
    public string Pk { get; set; } = "";
    public string Sk { get; set; } = "";

    /// <summary>
    /// Decoded on every access; a non-base64 Pk throws FormatException here, not when the state
    /// loads.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] PublicKey => Convert.FromBase64String(Pk);

    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] PrivateKey => Convert.FromBase64String(Sk);

    public static StoredKeyPair From(byte[] pk, byte[] sk) => new()
    {
        Pk = Convert.ToBase64String(pk),
        Sk = Convert.ToBase64String(sk),
    };
}
