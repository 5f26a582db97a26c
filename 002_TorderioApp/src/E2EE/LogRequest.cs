/*
 * Parses a mirrored device-logs request, checks its owner signature and signed fields, and builds
 * the device's signed replies. Parse lifts requestId, canonical, sig and state out of a JSON
 * mirror. Check then runs in a fixed order: a reset cutoff on an unverified timestamp, the
 * signature, parsing of the signed value, kind, request id, account, device, the time window and
 * finally the done set. UploadBody, CompleteBody and RejectBody pair plain wire fields with a
 * devSig over a matching canonical string from the builders below. Attestation does the same for
 * the uploaded archive.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sodium;

namespace Torderio.App.E2EE;

/// <summary>
/// "Send device logs to support", gated by a fresh OWNER signature — the same trust
/// story as <see cref="Ownership"/>. The request says which machine and which support
/// ticket it is for, and the owner's key proves it is their ask.
/// </summary>
public sealed class LogRequest
{
    /// <summary>
    /// Holds the seven fields of the signed canonical. GetString and GetLong throw FormatException
    /// when a field is missing or has the wrong JSON type, and Check turns that into an unsupported
    /// rejection.
    /// </summary>
    public sealed class Value
    {
        internal Value(JsonObject obj)
        {
            Kind = GetString(obj, "kind");
            AccountId = GetString(obj, "accountId");
            DeviceId = GetString(obj, "deviceId");
            RequestId = GetString(obj, "requestId");
            RequestedAt = GetLong(obj, "requestedAt");
            ExpiresAt = GetLong(obj, "expiresAt");
            Ticket = GetString(obj, "ticket");
        }

        public string Kind { get; }
        public string AccountId { get; }
        public string DeviceId { get; }
        public string RequestId { get; }
        public long RequestedAt { get; }
        public long ExpiresAt { get; }
        public string Ticket { get; }
    }

    /// <summary>
    /// Reject verdicts carry one of the Reason constants below. Ignore verdicts carry no reason,
    /// only a detail text.
    /// </summary>
    public enum Disposition { Accept, Reject, Ignore }

    public sealed class Verdict
    {
        private Verdict(Disposition disposition, string? rejectReason, string detail, Value? value)
        {
            Disposition = disposition;
            RejectReason = rejectReason;
            Detail = detail;
            Value = value;
        }

        public Disposition Disposition { get; }
        public string? RejectReason { get; }
        public string Detail { get; }
        public Value? Value { get; }

        internal static Verdict Accept(Value value) => new(Disposition.Accept, null, "ok", value);
        internal static Verdict Reject(string reason, string detail, Value? value) => new(Disposition.Reject, reason, detail, value);
        internal static Verdict Ignore(string detail, Value? value) => new(Disposition.Ignore, null, detail, value);

        /// <summary>
        /// For example, a rejected expired request prints as "Reject(stale): expired 30s ago", and
        /// an accepted one as "Accept: ok".
        /// </summary>
        public override string ToString() => $"{Disposition}{(RejectReason == null ? "" : "(" + RejectReason + ")")}: {Detail}";
    }

    public const string Kind = "device-logs-to-ticket";
    public const string StateRequested = "requested";
    public const string ActionUploadUrl = "device_logs_upload_url";
    public const string ActionComplete = "device_logs_complete";
    public const string ActionReject = "device_logs_reject";

    public const string ReasonBadSignature = "bad-signature";
    public const string ReasonStale = "stale";
    public const string ReasonUnsupported = "unsupported";
    public const string ReasonTooLarge = "too-large";
    public const string ReasonCollectionFailed = "collection-failed";

    /// <summary>Signer and device clocks are independent, and a request signed a
    /// few seconds ahead is normal.</summary>
    public const long FutureSkewMs = 5 * 60 * 1000;
    /// <summary>
    /// Seven days in milliseconds: 7 × 24 × 60 × 60 × 1000 = 604,800,000.
    /// </summary>
    public const long MaxValidityMs = 7L * 24 * 60 * 60 * 1000;

    /// <summary>Largest archive the device will try to upload.</summary>
    public const long MaxUploadBytes = 25L * 1024 * 1024;

    public string RequestId { get; }
    public string Canonical { get; }
    public string Sig { get; }
    public string State { get; }

    private LogRequest(string requestId, string canonical, string sig, string state)
    {
        RequestId = requestId; Canonical = canonical; Sig = sig; State = state;
    }

    /// <summary>
    /// Any non-object mirror gives null. A missing or non-string field becomes null, which later
    /// checks tolerate: VerifySignature returns false on a null canonical or sig, and a null
    /// RequestId skips the mirror id match.
    /// </summary>
    public static LogRequest? Parse(JsonNode? mirror)
    {
        if (mirror is not JsonObject obj) return null;
        return new LogRequest(OptString(obj, "requestId"), OptString(obj, "canonical"), OptString(obj, "sig"), OptString(obj, "state"));
    }

    public bool IsRequested => State == StateRequested;

    /// <summary>Verify the signature over <see cref="Canonical"/> under the pinned
    /// key, then run the semantic checks on what the canonical says.</summary>
    public Verdict Check(string signerPkB64, string? altAccountId, string? deviceUuid, long nowMs, long? lastResetAt, IReadOnlyCollection<string>? done)
    {
        // Runs before the signature check on an unsigned timestamp, but it can only lead to
        // Ignore, never Accept. For example, with lastResetAt = 1000 and requestedAt = 900, the
        // request is ignored. A null or zero lastResetAt, or an unparseable canonical, skips this
        // step.
        if (lastResetAt is > 0)
        {
            long? signedAt = UnverifiedRequestedAt(Canonical);
            if (signedAt is long a && a < lastResetAt.Value)
                return Verdict.Ignore("signed before the owner reset this device rode out", null);
        }

        // The value is null here because nothing in the canonical has been verified yet.
        if (!VerifySignature(Canonical, Sig, signerPkB64))
            return Verdict.Reject(ReasonBadSignature, "the signature does not verify under the pinned custody key", null);

        Value value;
        // Only these three exception types are turned into a rejection; any other exception
        // propagates to the caller.
        try { value = new Value(ParseObject(Canonical)); }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        { return Verdict.Reject(ReasonUnsupported, "the signed value is not a device-logs request: " + e.Message, null); }

        if (value.Kind != Kind)
            return Verdict.Reject(ReasonUnsupported, "unknown kind " + value.Kind, value);

        // A null or empty mirror id skips this comparison, so the signed requestId alone then
        // decides.
        if (RequestId is { Length: > 0 } && RequestId != value.RequestId)
            return Verdict.Ignore("the mirror names request " + RequestId + " but the signed value is " + value.RequestId, value);

        // A null account or device id makes every request Ignore rather than Reject.
        if (altAccountId == null || altAccountId != value.AccountId)
            return Verdict.Ignore("signed for another account", value);
        if (deviceUuid == null || deviceUuid != value.DeviceId)
            return Verdict.Ignore("signed for another device (" + value.DeviceId + ")", value);

        // For example, with nowMs = 1,000,000 and requestedAt = 1,400,000, the request is 400,000
        // ms ahead. That exceeds the 300,000 ms skew, so it is rejected as "400s in the future".
        if (value.RequestedAt > nowMs + FutureSkewMs)
            return Verdict.Reject(ReasonStale, $"requestedAt is {(value.RequestedAt - nowMs) / 1000}s in the future", value);
        // An expiresAt equal to nowMs already counts as expired.
        if (value.ExpiresAt <= nowMs)
            return Verdict.Reject(ReasonStale, $"expired {(nowMs - value.ExpiresAt) / 1000}s ago", value);
        // The window must lie in (0, 7 days]. Exactly 604,800,000 ms passes, while a zero or
        // negative window is rejected with the same message.
        if (value.ExpiresAt - value.RequestedAt > MaxValidityMs || value.ExpiresAt <= value.RequestedAt)
            return Verdict.Reject(ReasonUnsupported, $"validity window {value.ExpiresAt - value.RequestedAt} ms is not within 7 days", value);

        // Checked last, so a repeated request id is only ignored once everything else has passed.
        if (done != null && done.Contains(value.RequestId))
            return Verdict.Ignore("already done", value);

        return Verdict.Accept(value);
    }

    /// <summary>
    /// Returns null for a null or unparseable canonical, a non-object, or a missing or non-integer
    /// requestedAt. The value is not signature-checked.
    /// </summary>
    public static long? UnverifiedRequestedAt(string? canonical)
    {
        try { return canonical == null ? null : OptLong(ParseObject(canonical), "requestedAt"); }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Same fallback to null as UnverifiedRequestedAt. The ticket is read without any signature
    /// check.
    /// </summary>
    public static string? UnverifiedTicket(string? canonical)
    {
        try { return canonical == null ? null : OptString(ParseObject(canonical), "ticket"); }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>Verify a detached sig over the JCS canonical string.</summary>
    public static bool VerifySignature(string? canonical, string? sigB64, string? signerPkB64)
    {
        // An empty canonical is refused even if a signature over empty bytes would verify.
        if (string.IsNullOrEmpty(canonical) || sigB64 == null || signerPkB64 == null) return false;
        try
        {
            byte[] sig = Convert.FromBase64String(sigB64);
            byte[] pk = Convert.FromBase64String(signerPkB64);
            // The sizes are checked against libsodium's detached-signature constants before
            // verifying. Bad base64 throws FormatException, which the catch below turns into
            // false.
            if (sig.Length != PublicKeyAuth.SignatureBytes || pk.Length != PublicKeyAuth.PublicKeyBytes) return false;
            return PublicKeyAuth.VerifyDetached(sig, Encoding.UTF8.GetBytes(canonical), pk);
        }
        catch (Exception) { return false; }
    }

    // ---------------------------------------------------------------- canonicals
    // One builder per device write.

    public static string UploadCanonical(string accountId, string requestId, long size, long ts) =>
        Jcs.CanonicalizeToString(new JsonObject
        {
            ["accountId"] = accountId,
            ["action"] = "upload",
            ["requestId"] = requestId,
            ["size"] = size,
            ["ts"] = ts,
        });

    public static string CompleteCanonical(string accountId, string requestId, string sha256Hex, long size, long ts) =>
        Jcs.CanonicalizeToString(new JsonObject
        {
            ["accountId"] = accountId,
            ["action"] = "complete",
            ["requestId"] = requestId,
            ["sha256"] = sha256Hex,
            ["size"] = size,
            ["ts"] = ts,
        });

    /// <summary>
    /// None of the device canonicals includes the ticket. It travels in the wire bodies unsigned,
    /// beside the devSig.
    /// </summary>
    public static string RejectCanonical(string accountId, string requestId, string reason, long ts) =>
        Jcs.CanonicalizeToString(new JsonObject
        {
            ["accountId"] = accountId,
            ["action"] = "reject",
            ["reason"] = reason,
            ["requestId"] = requestId,
            ["ts"] = ts,
        });

    /// <summary>The signed identity the uploaded archive carries.</summary>
    public static string AttestCanonical(string accountId, string deviceId, string sha256Hex, long size, long ts) =>
        Jcs.CanonicalizeToString(new JsonObject
        {
            ["accountId"] = accountId,
            ["action"] = "attest",
            ["deviceId"] = deviceId,
            ["sha256"] = sha256Hex,
            ["size"] = size,
            ["ts"] = ts,
        });

    /// <summary>
    /// Throws InvalidOperationException when the key is null or not SecretKeyBytes long. The body
    /// builders do not catch it.
    /// </summary>
    public static string Sign(string canonical, byte[] devSignSk)
    {
        if (devSignSk == null || devSignSk.Length != PublicKeyAuth.SecretKeyBytes)
            throw new InvalidOperationException("No device signing key.");
        return Convert.ToBase64String(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(canonical), devSignSk));
    }

    // ---------------------------------------------------------------- wire bodies

    /// <summary>The device hands back the ticket, plus a fresh devSig tying the
    /// requested size and the attempt to this device and account.</summary>
    public static JsonObject UploadBody(string ticket, string requestId, string accountId, long size, long ts, byte[] devSignSk)
    {
        // The same accountId, requestId, size and ts go into both the plain body and the signed
        // canonical, so a receiver can rebuild the canonical from the body's own fields.
        JsonObject body = DeviceBody(ActionUploadUrl, ticket, requestId, accountId, ts);
        body["size"] = size;
        body["devSig"] = Sign(UploadCanonical(accountId, requestId, size, ts), devSignSk);
        return body;
    }

    public static JsonObject CompleteBody(string ticket, string requestId, string accountId, string sha256Hex, long size, long ts, byte[] devSignSk)
    {
        // Here the canonical also covers sha256 and size, so changing either after signing breaks
        // devSig.
        JsonObject body = DeviceBody(ActionComplete, ticket, requestId, accountId, ts);
        body["sha256"] = sha256Hex;
        body["size"] = size;
        body["devSig"] = Sign(CompleteCanonical(accountId, requestId, sha256Hex, size, ts), devSignSk);
        return body;
    }

    public static JsonObject RejectBody(string ticket, string requestId, string accountId, string reason, long ts, byte[] devSignSk)
    {
        JsonObject body = DeviceBody(ActionReject, ticket, requestId, accountId, ts);
        body["reason"] = reason;
        body["devSig"] = Sign(RejectCanonical(accountId, requestId, reason, ts), devSignSk);
        return body;
    }

    /// <summary>
    /// The object carries no accountId or action, yet both are in the signed canonical. Checking
    /// devSig therefore needs the accountId from outside this object.
    /// </summary>
    public static JsonObject Attestation(string accountId, string deviceId, string sha256Hex, long size, long ts, byte[] devSignSk) => new()
    {
        ["deviceId"] = deviceId,
        ["sha256"] = sha256Hex,
        ["size"] = size,
        ["ts"] = ts,
        ["devSig"] = Sign(AttestCanonical(accountId, deviceId, sha256Hex, size, ts), devSignSk),
    };

    /// <summary>
    /// Provides the shared fields of every device body. Callers add their action-specific fields
    /// and devSig afterwards.
    /// </summary>
    private static JsonObject DeviceBody(string action, string ticket, string requestId, string accountId, long ts) => new()
    {
        ["action"] = action,
        ["ticket"] = ticket,
        ["requestId"] = requestId,
        ["accountId"] = accountId,
        ["ts"] = ts,
    };

    /// <summary>Lower-case hex SHA-256.</summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Arrays, scalars and the literal null all fail the cast and throw FormatException. Malformed
    /// JSON throws JsonException from JsonNode.Parse.
    /// </summary>
    private static JsonObject ParseObject(string json)
        => (JsonNode.Parse(json) as JsonObject) ?? throw new FormatException("not a JSON object");

    /// <summary>
    /// A number or boolean under the name gives null, just as a missing name does.
    /// </summary>
    private static string? OptString(JsonObject obj, string name) => obj[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string GetString(JsonObject obj, string name)
        => OptString(obj, name) ?? throw new FormatException("missing string field '" + name + "'");

    /// <summary>
    /// Tries long, then int, then a JsonElement number, to cover nodes built in code as well as
    /// parsed ones. A fraction such as 1.5, or a quoted "123", gives null.
    /// </summary>
    private static long? OptLong(JsonObject obj, string name)
    {
        if (obj[name] is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var l2)) return l2;
        return null;
    }

    private static long GetLong(JsonObject obj, string name) => OptLong(obj, name) ?? throw new FormatException("missing integer field '" + name + "'");

    /// <summary>
    /// For example, this prints "logRequest{abc, requested}".
    /// </summary>
    public override string ToString() => $"logRequest{{{RequestId}, {State}}}";
}
