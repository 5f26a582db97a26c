using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Sodium;

namespace Torderio.App.E2EE;

/// <summary>
/// Client-verified, append-only SEQUENCE global transparency log.
/// The crypto-critical half: entry shape, canonical bytes, chain verification,
/// the rollback/fork checks and document-commitment comparison — so a compromised
/// account server that withholds, reorders, forks, forges or rolls back log
/// state is DETECTED (a broken hash chain / a document hash that no committed
/// entry covers).
/// </summary>
public static class Translog
{
    public const string KindIdentity = "identity";
    public const string KindDeviceList = "device-list";
    public const string KindMemberList = "member-list";

    private static byte[] Hash32(byte[] bytes) => GenericHash.Hash(bytes, null, 32);
    private static string B64Hash(byte[] bytes) => Convert.ToBase64String(Hash32(bytes));

    /// <summary>
    /// Public entry point to the same integer parsing the chain checks use.
    /// </summary>
    public static long GetLong(JsonNode? node) => AsLong(node);

    private static long AsLong(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<long>(out var l)) return l;
            if (value.TryGetValue<int>(out var i)) return i;
            // Falls back to a raw JsonElement number for nodes produced by JsonNode.Parse rather
            // than built from CLR values.
            if (value.TryGetValue<JsonElement>(out var el)
                && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var p))
                return p;
        }
        throw new InvalidOperationException("Transparency log entry field is not an integer.");
    }

    /// <summary>
    /// A missing field throws instead of returning null, so absent required fields fail the chain
    /// walk.
    /// </summary>
    private static string AsString(JsonNode? node) =>
        node?.GetValue<string>() ?? throw new InvalidOperationException("Transparency log entry field is missing.");

    /// <summary>Entry hash = BLAKE2b-256(JCS(entry)) over EVERY persisted field (including sig) — the chain link.</summary>
    public static string EntryHash(JsonObject entry) => B64Hash(Jcs.Canonicalize(entry));

    /// <summary>Bytes covered by <c>sig</c>: the entry WITHOUT its ECHOING fields — <c>sig</c> itself and the
    /// incoming identity's possession signature <c>newSignerSig</c> — which would otherwise be circular.</summary>
    public static byte[] EntrySignedBytes(JsonObject entry)
    {
        // Works on a deep clone so the caller's entry keeps sig and newSignerSig.
        var core = (JsonObject)entry.DeepClone();
        core.Remove("sig");
        // newSignerSig is excluded because the incoming key signs these same bytes; including it
        // would make each signature depend on the other.
        core.Remove("newSignerSig");
        return Jcs.Canonicalize(core);
    }

    /// <summary>Commitment for a device-list entry — the signed device-list bytes.</summary>
    public static string DocHashDeviceList(SignedDeviceList list) => B64Hash(list.SignedBytes());

    /// <summary>Commitment for an identity entry — the JCS-canonical PUBLIC keys this exact version publishes.</summary>
    public static string DocHashIdentity(string idEncPk, string idSignPk, long identityVersion) => B64Hash(
        Jcs.Canonicalize(new JsonObject
        {
            ["idEncPk"] = idEncPk,
            ["idSignPk"] = idSignPk,
            ["identityVersion"] = identityVersion,
        }));

    /// <summary>Canonical signing bytes for a member-list snapshot (the server-sent doc minus epochOrigin, which is not signed).</summary>
    public static byte[] MemberListSignedBytes(JsonObject memberList)
    {
        var core = new JsonObject();
        // Only these fields are copied; epochOrigin and any other key the server adds stay outside
        // the signed bytes, and absent keys are simply omitted.
        foreach (var key in new[] { "accountId", "version", "keyEpoch", "epochPk", "members" })
            if (memberList[key] is { } node) core[key] = node.DeepClone();
        return Jcs.Canonicalize(core);
    }

    /// <summary>Commitment for a member-list snapshot — BLAKE2b-256 over its signed canonical bytes.</summary>
    public static string DocHashMemberList(JsonObject memberList) => B64Hash(MemberListSignedBytes(memberList));

    /// <summary>Builds a fully-formed, signed entry from its signed core (producer/test side). The submitter
    /// signs the bytes WITHOUT <c>sig</c>; the returned entry carries <c>sig</c> in place.</summary>
    public static JsonObject SignEntry(JsonObject core, byte[] signSk, byte[]? newSignerSk = null)
    {
        var entry = (JsonObject)core.DeepClone();
        // Both signatures are made over the same bytes, computed before sig is added.
        var signedBytes = EntrySignedBytes(entry);
        entry["sig"] = Convert.ToBase64String(PublicKeyAuth.SignDetached(signedBytes, signSk));
        if (AsString(entry["kind"]) == KindIdentity)
        {
            if (newSignerSk is null)
                throw new InvalidOperationException("identity entries must be cross-signed (newSignerSk required)");
            // For identity entries the incoming key must sign too; VerifyEntry rejects an identity
            // entry without a valid newSignerSig.
            entry["newSignerSig"] = Convert.ToBase64String(PublicKeyAuth.SignDetached(signedBytes, newSignerSk));
        }
        return entry;
    }

    /// <summary>Result of a chain walk: the latest entry of each kind, the head and the verified entries.</summary>
    public sealed class ChainResult
    {
        public JsonObject? LatestIdentity { get; set; }
        public JsonObject? LatestDeviceList { get; set; }
        public JsonObject? LatestMemberList { get; set; }
        public TranslogHead Head { get; init; } = new();
        public List<JsonObject> Verified { get; } = new();
    }

    /// <summary>Mutable position cursor for chain verification.</summary>
    private sealed class Walk
    {
        public long ExpectedSeq;
        public string PrevHash = "";
        /// <summary>
        /// Stays null until the genesis entry; an empty string would instead be compared as a real
        /// key.
        /// </summary>
        public string? Signer; // null until the genesis entry is seen
    }

    /// <summary>
    /// Advance the chain by ONE entry, enforcing EVERY rule: accountId scope,
    /// sequence, hash link, signer continuity, Ed25519 signature under the
    /// CURRENT signer key and — for an identity entry — possession of the
    /// incoming NEW key (<c>newSignerSig</c>).
    /// </summary>
    private static void VerifyEntry(string accountId, JsonObject entry, Walk w, ChainResult result)
    {
        var seq = AsLong(entry["seq"]);
        // Per-account scope stops entries copied from another account's log being spliced into
        // this one.
        if (AsString(entry["accountId"]) != accountId)
            throw new InvalidOperationException($"log entry {seq}: wrong accountId");
        if (seq != w.ExpectedSeq)
            throw new InvalidOperationException($"log entry gap: expected seq {w.ExpectedSeq}, got {seq}");
        if (AsString(entry["prevHash"]) != w.PrevHash)
            throw new InvalidOperationException($"log entry {seq}: hash chain broken");
        var kind = AsString(entry["kind"]);

        if (w.Signer is null)
        {
            // The first entry must be seq 0 and an identity entry; its signerPk becomes the root
            // of trust for the whole chain.
            if (seq != 0 || kind != KindIdentity)
                throw new InvalidOperationException("log does not start with a genesis identity entry");
            w.Signer = AsString(entry["signerPk"]);
        }
        // Checked for genesis too; there it compares the key just taken from the same entry.
        if (AsString(entry["signerPk"]) != w.Signer)
            throw new InvalidOperationException($"log entry {seq}: signer is not the chain's current identity key");

        var signedBytes = EntrySignedBytes(entry);
        if (!PublicKeyAuth.VerifyDetached(
                Convert.FromBase64String(AsString(entry["sig"])), signedBytes, Convert.FromBase64String(w.Signer)))
            throw new InvalidOperationException($"log entry {seq}: signature is NOT authentic");

        switch (kind)
        {
            case KindIdentity:
                // The signer switches only after this entry verifies, so the entry is signed by
                // the old key and the next one by the new key.
                var advancedSigner = AsString(entry["newSignerPk"]);
                // The incoming identity must OPEN the commitment: a pure
                // commitment would let a signer transition the role to junk
                // keys that brick the public network.
                if (!PublicKeyAuth.VerifyDetached(
                        Convert.FromBase64String(AsString(entry["newSignerSig"])),
                        signedBytes, Convert.FromBase64String(advancedSigner)))
                    throw new InvalidOperationException(
                        $"log entry {seq}: incoming identity possession signature is NOT authentic");
                w.Signer = advancedSigner;
                result.LatestIdentity = entry;
                break;
            case KindDeviceList:
                result.LatestDeviceList = entry;
                break;
            case KindMemberList:
                result.LatestMemberList = entry;
                break;
            default:
                throw new InvalidOperationException($"log entry {seq}: unknown kind {kind}");
        }
        // The hash covers sig and newSignerSig, so altering any persisted field breaks the next
        // entry's prevHash.
        w.PrevHash = EntryHash(entry);
        w.ExpectedSeq = seq + 1;
        result.Verified.Add(entry);
    }

    /// <summary>Verify a full entry chain: walk from genesis under the genesis identity key, enforcing
    /// every rule — and REFUSING if the server returned no more entries than the pinned head (regression /
    /// rollback) or if the pinned head's entry changed (fork).</summary>
    public static ChainResult VerifyChain(string accountId, IReadOnlyList<JsonObject> entries, TranslogHead? pinned
    )
    {
        if (entries.Count == 0)
            throw new InvalidOperationException("transparency log is empty");
        // With N entries the highest seq is N-1, so a pinned seq of N or more means the server
        // returned fewer entries than were already verified.
        if (pinned is not null && entries.Count <= pinned.Seq)
            throw new InvalidOperationException(
                $"transparency log REGRESSED: pinned seq {pinned.Seq}, server returned {entries.Count} entries");

        var w = new Walk();
        var result = new ChainResult();
        foreach (var entry in entries)
        {
            VerifyEntry(accountId, entry, w, result);
            // Right after the pinned seq is verified, its entry hash must equal the pinned hash or
            // the history was rewritten.
            if (pinned is not null && w.ExpectedSeq - 1 == pinned.Seq && w.PrevHash != pinned.Hash)
                throw new InvalidOperationException(
                    $"transparency log FORKED: entry {pinned.Seq} no longer matches the head pinned earlier");
        }

        // entries is non-empty, so at least genesis was verified and Signer is non-null here.
        result.Head.Seq = w.ExpectedSeq - 1;
        result.Head.Hash = w.PrevHash;
        result.Head.SignerPk = w.Signer!;
        return result;
    }

    /// <summary>Extend a pinned head with newly fetched entries: walk, skipping already-verified entries
    /// BEHIND the pin but checking the pin itself hasn't been replaced by a fork. <paramref name="retained"/>
    /// supplies the latest entry of each kind carried over from earlier verification.</summary>
    public static ChainResult ExtendChain(
        string accountId, TranslogHead head, IReadOnlyList<JsonObject> retained, IReadOnlyList<JsonObject> fetched)
    {
        // An empty hash or signer would let the walk start from an unanchored position.
        if (string.IsNullOrEmpty(head.Hash) || string.IsNullOrEmpty(head.SignerPk))
            throw new InvalidOperationException("pinned head is incomplete — a full verify is required");
        var result = new ChainResult();
        var (latestIdentity, latestDeviceList, latestMemberList) = LatestByKind(retained);
        result.LatestIdentity = latestIdentity;
        result.LatestDeviceList = latestDeviceList;
        result.LatestMemberList = latestMemberList;
        // The walk resumes after the pin, so the first fetched entry past it must chain to
        // head.Hash and be signed by head.SignerPk.
        var w = new Walk { ExpectedSeq = head.Seq + 1, PrevHash = head.Hash, Signer = head.SignerPk };
        foreach (var entry in fetched)
        {
            var seq = AsLong(entry["seq"]);
            // Entries before the pin are skipped without rechecking; only the pinned entry itself
            // is compared.
            if (seq < head.Seq) continue; // behind the pinned head (already verified)
            if (seq == head.Seq)
            {
                if (EntryHash(entry) != head.Hash)
                    throw new InvalidOperationException(
                        $"transparency log FORKED: entry {seq} no longer matches the head pinned earlier");
                continue;
            }
            // Any gap, reordering or duplicate after the pin fails the seq check inside
            // VerifyEntry.
            VerifyEntry(accountId, entry, w, result);
        }

        // If no entries past the pin were fetched, the head stays as pinned.
        result.Head.Seq = w.ExpectedSeq - 1;
        result.Head.Hash = w.PrevHash;
        result.Head.SignerPk = w.Signer!; // non-null: head.SignerPk is required above
        return result;
    }

    /// <summary>The highest-seq identity, device-list and member-list entries among <paramref name="entries"/>.</summary>
    public static (JsonObject?, JsonObject?, JsonObject?) LatestByKind(IEnumerable<JsonObject> entries)
    {
        JsonObject? identity = null, deviceList = null, memberList = null;
        long identitySeq = -1, deviceListSeq = -1, memberListSeq = -1;
        foreach (var entry in entries)
        {
            var seq = AsLong(entry["seq"]);
            switch (AsString(entry["kind"]))
            {
                // For equal seqs the first seen wins; an unknown kind is ignored here rather than
                // rejected.
                case KindIdentity when seq > identitySeq:
                    identity = entry;
                    identitySeq = seq;
                    break;
                case KindDeviceList when seq > deviceListSeq:
                    deviceList = entry;
                    deviceListSeq = seq;
                    break;
                case KindMemberList when seq > memberListSeq:
                    memberList = entry;
                    memberListSeq = seq;
                    break;
            }
        }
        return (identity, deviceList, memberList);
    }

    /// <summary>Drop retained entries older than <paramref name="cutoffUnixMs"/>, always keeping the pinned head
    /// and the latest entry of each kind (entries without a timestamp are kept). Result is ordered by seq.</summary>
    public static List<JsonObject> PruneRetained(IReadOnlyList<JsonObject> retained, TranslogHead head, long cutoffUnixMs)
    {
        var (latestIdentity, latestDeviceList, latestMemberList) = LatestByKind(retained);
        var kept = new List<JsonObject>();
        foreach (var entry in retained)
        {
            // Identity is by reference, so the latest-of-kind entries must be the same objects
            // that LatestByKind chose from this list.
            var mustKeep = AsLong(entry["seq"]) == head.Seq
                || ReferenceEquals(entry, latestIdentity)
                || ReferenceEquals(entry, latestDeviceList)
                || ReferenceEquals(entry, latestMemberList);
            long ts;
            try
            {
                ts = AsLong(entry["ts"]);
            }
            catch (InvalidOperationException)
            {
                // A missing or non-integer ts counts as newest, so such entries are never pruned.
                ts = long.MaxValue;
            }
            if (mustKeep || ts >= cutoffUnixMs)
                kept.Add(entry);
        }
        // Re-sorted by seq so later LatestByKind and ExtendChain calls see ascending order.
        kept.Sort((a, b) => AsLong(a["seq"]).CompareTo(AsLong(b["seq"])));
        return kept;
    }

    /// <summary>Check that a fetched document's version and hash match the latest committed log entry of its kind.</summary>
    public static void AssertDocCommitted(string kind, JsonObject? latestEntry, long docVersion, string docHash)
    {
        if (latestEntry is null)
            throw new InvalidOperationException($"transparency log has no {kind} entry but a {kind} document exists");
        // Both the version and the content hash must match the latest committed entry; a lower
        // document version signals rollback, a higher one an uncommitted change.
        var committedVersion = AsLong(latestEntry["docVersion"]);
        if (committedVersion != docVersion)
            throw new InvalidOperationException(
                $"{kind} version {docVersion} does not match the transparency log " +
                $"(chain commits version {committedVersion}{(docVersion < committedVersion ? " — possible ROLLBACK" : " — uncommitted mutation")})");
        if (AsString(latestEntry["docHash"]) != docHash)
            throw new InvalidOperationException(
                kind + " content does not match the transparency log commitment (possible substitution)");
    }
}

/// <summary>A pinned chain head: the last verified seq, its entry hash and the current signer key.</summary>
public sealed class TranslogHead
{
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [JsonPropertyName("signerPk")] public string SignerPk { get; set; } = "";
}
