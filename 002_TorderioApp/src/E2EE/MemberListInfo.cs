/*
 * Pulls the fields needed to verify an owner-signed member list out of a parsed JSON object and
 * fails on the first missing or malformed one. The epochPk is base64-decoded and must have the
 * pinned X-Wing public-key length. The owner's signing key is the idSignPk of the first members
 * entry whose role is "owner".
 */
using System.Text.Json.Nodes;

namespace Torderio.App.E2EE;

/// <summary>
/// The owner-signed member-list header the desktop verifies before trusting a shared-budget payload.
/// </summary>
public sealed class MemberListInfo
{
    /// <summary>
    /// Build from a member-list object.
    /// </summary>
    public static MemberListInfo From(JsonObject doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        string? ownerIdSignPk = null;
        if (doc["members"] is JsonArray members)
        {
            foreach (JsonNode? node in members)
            {
                // The break stops at the first owner entry, so any later entry with role "owner"
                // is ignored; a non-string role makes GetValue throw.
                if (node is JsonObject m && m["role"]?.GetValue<string>() == "owner")
                {
                    ownerIdSignPk = m["idSignPk"]?.GetValue<string>();
                    break;
                }
            }
        }

        // Invalid base64 below makes Convert.FromBase64String throw a FormatException. Reading the
        // Kem.PublicKeyBytes constant does not run Kem's static constructor, because constants are
        // inlined.
        string epochPk = doc["epochPk"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Member list carries no epochPk (v1 document?).");
        // A member-list epochPk must be an X-Wing public key of the expected size.
        if (Convert.FromBase64String(epochPk).Length != Kem.PublicKeyBytes)
        {
            throw new InvalidOperationException($"Member list epochPk is not a {Kem.PublicKeyBytes}-byte X-Wing key.");
        }

        // The throw expressions run in initializer order: a missing accountId is reported before a
        // missing ownerSig, and both before a missing owner, even though the owner search ran
        // first.
        return new MemberListInfo
        {
            AccountId = doc["accountId"]?.GetValue<string>()
                ?? throw new InvalidOperationException("Member list has no accountId."),
            Version = Translog.GetLong(doc["version"]),
            KeyEpoch = Translog.GetLong(doc["keyEpoch"]),
            EpochPk = epochPk,
            OwnerSig = doc["ownerSig"]?.GetValue<string>()
                ?? throw new InvalidOperationException("Member list has no ownerSig."),
            OwnerIdSignPk = ownerIdSignPk
                ?? throw new InvalidOperationException("Member list has no owner member.")
        };
    }

    public string AccountId { get; init; } = "";
    public long Version { get; init; }
    public long KeyEpoch { get; init; }
    public string EpochPk { get; init; } = "";
    public string OwnerSig { get; init; } = "";
    public string OwnerIdSignPk { get; init; } = "";
}
