using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Torderio.App.E2EE;

/// <summary>
/// One row of a signed device list. The canonicalized JSON of an array of these is what
/// <see cref="SignedDeviceList.SignedBytes"/> signs.
/// </summary>
public sealed class DeviceListEntry
{
    /// <summary>The device's stable opaque id.</summary>
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    /// <summary>Base64 ed25519 device-signing public key.</summary>
    [JsonPropertyName("devSignPk")]
    public string DevSignPk { get; set; } = "";

    /// <summary>Base64 X-Wing device-encryption public key; omitted when absent.</summary>
    [JsonPropertyName("devEncPk")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DevEncPk { get; set; }

    /// <summary>Unix ms.</summary>
    [JsonPropertyName("addedAt")]
    public long AddedAt { get; set; }

    /// <summary>Unix ms. <c>null</c> for active devices (omitted in the canonical form).</summary>
    [JsonPropertyName("revokedAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RevokedAt { get; set; }

    /// <summary>
    /// Project this entry to a <c>JsonObject</c>. devEncPk / revokedAt are OMITTED (not null)
    /// when absent.
    /// </summary>
    public JsonObject ToJsonNode()
    {
        // Property order here does not affect the signed bytes, because Jcs sorts keys; what
        // matters is which keys are present.
        JsonObject obj = new()
        {
            ["deviceId"] = DeviceId,
            ["devSignPk"] = DevSignPk
        };
        // Leaving a key out and writing "devEncPk":null give different canonical bytes, so an
        // absent key must stay absent for signatures made elsewhere to verify.
        if (DevEncPk is not null)
        {
            obj["devEncPk"] = DevEncPk;
        }
        // Unix-ms timestamps are well inside the safe-integer range, so Jcs accepts them; a value
        // above 9007199254740991 would throw during signing.
        obj["addedAt"] = AddedAt;
        // A revoked row carries revokedAt; an active row has no such key, matching the JsonIgnore
        // rule on the property.
        if (RevokedAt is not null)
        {
            obj["revokedAt"] = RevokedAt.Value;
        }
        return obj;
    }
}

/// <summary>
/// One account-signed device list. The signing input is the canonicalized JSON of
/// <c>{ userId, version, devices }</c>. The signature (<see cref="IdentitySig"/>) is the
/// account Identity private key's ed25519 signature over those canonical bytes.
/// </summary>
public sealed class SignedDeviceList
{
    /// <summary>The account's user id.</summary>
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = "";

    /// <summary>List version.</summary>
    [JsonPropertyName("version")]
    public long Version { get; set; }

    /// <summary>Active + revoked-history rows.</summary>
    [JsonPropertyName("devices")]
    public List<DeviceListEntry> Devices { get; set; } = new();

    /// <summary>Account Identity private key's ed25519 over the canonicalized signed fields.</summary>
    [JsonPropertyName("identitySig")]
    public string IdentitySig { get; set; } = "";

    /// <summary>
    /// Canonicalized signing input — the exact bytes the Identity key signs.
    /// <c>{ userId, version, devices }</c>, without <c>identitySig</c>, so the canonical bytes
    /// are stable whether the carried <see cref="IdentitySig"/> was already filled in or not.
    /// </summary>
    public byte[] SignedBytes()
    {
        JsonArray devArr = new();
        // List order is kept; arrays are not sorted by Jcs, so reordering Devices changes the
        // signed bytes.
        foreach (DeviceListEntry d in Devices)
        {
            devArr.Add(d.ToJsonNode());
        }

        JsonObject canonical = new()
        {
            ["userId"] = UserId,
            ["version"] = Version,
            ["devices"] = devArr
            // identitySig is intentionally left out of the signed form.
        };
        // Both signing and verification must call this same method; changing any key name or its
        // omission rule here breaks every existing signature.
        return Jcs.Canonicalize(canonical);
    }
}
