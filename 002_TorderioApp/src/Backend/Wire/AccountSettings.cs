using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Torderio.App.E2EE;

namespace Torderio.App.Backend.Wire;

/// <summary>One event of the account's E2EE action log.</summary>
public sealed class E2EEActionsItem
{
    public long Timestamp { get; set; }
    public string Action { get; set; } = "";
}

/// <summary>Account-wide settings and metadata from the backend.</summary>
public sealed class AccountInfo
{
    public string AccountId { get; set; } = "";
    public string AltAccountId { get; set; } = "";
    public AdditionalAccountSettings AccountSettings { get; set; } = new();

    /// <summary>The E2EE key bundle plus the translog head.</summary>
    public JsonNode? E2ee { get; set; }
    public TranslogHead? E2eeHead { get; set; }

    public List<E2EEActionsItem>? E2eeActions { get; set; }
}

/// <summary>The account's additional settings -- just the Premium toggle.</summary>
public sealed class AdditionalAccountSettings
{
    public long Premium { get; set; }
}

/// <summary>The E2EE reset marker carried in the bundle's "reset" object. Returns null for no marker or a malformed one.
/// </summary>
public sealed class E2eeResetMarker
{
    public string State { get; init; } = "";   // "wiping" | "aborted"
    public long At { get; init; }
    public long? PreviousIdentityVersion { get; init; }
    public long? IdentityVersion { get; init; }

    /// <summary>True while the marker reports a reset in progress.</summary>
    public bool IsWiping => State == "wiping";

    public static E2eeResetMarker? Parse(JsonNode? e2ee)
    {
        if (e2ee is not JsonObject obj) return null;
        // A missing or non-object "reset" means no marker at all.
        var raw = obj["reset"] as JsonObject;
        if (raw == null) return null;
        var at = AsLong(raw["at"]);
        string? state = null;
        // A non-string state value is treated as absent rather than failing the parse.
        if (raw["state"] is JsonValue sv && sv.TryGetValue<string>(out var s)) state = s;
        // Both "at" and a non-empty state are required; a marker lacking either counts as
        // malformed.
        if (at == null || string.IsNullOrEmpty(state)) return null;
        return new E2eeResetMarker
        {
            At = at.Value,
            State = state,
            PreviousIdentityVersion = AsLong(raw["previousIdentityVersion"]),
            IdentityVersion = AsLong(raw["identityVersion"]),
        };
    }

    /// <summary>The bundle's identityVersion. Null on a malformed bundle.</summary>
    public static long? IdentityVersionOf(JsonNode? e2ee)
    {
        if (e2ee is not JsonObject obj) return null;
        return AsLong(obj["identityVersion"]);
    }

    // Accepts integer and double number shapes (doubles are truncated); quoted strings are not read.
    public static long? AsLong(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // Tried first so integers keep full 64-bit precision instead of passing through double.
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        // The bound keeps the cast within long range, and NaN is rejected; e.g. 1712.9 becomes
        // 1712, truncated toward zero.
        if (v.TryGetValue<double>(out var d) && !double.IsNaN(d) && Math.Abs(d) < 9.2e18) return (long)d;
        // Fallback for values backed by a JsonElement, accepting only numbers that fit in a long.
        if (v.TryGetValue<JsonElement>(out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var il)) return il;
        return null;
    }
}

/// <summary>Per-account settings as read from the server.</summary>
public sealed class AccountSettingsFromServer
{
    /// <summary>
    /// Converter lets the server send this count as either an integer or a double.
    /// </summary>
    [JsonConverter(typeof(DoubleOrIntConverter))] public int ImagesPerMonth { get; set; }
    public bool Debug { get; set; }
    public bool RateScreenshots { get; set; }
    public bool RedactText { get; set; }
    public bool Deleted { get; set; }
    public int BlurImages { get; set; }
    public bool TakeSnapshots { get; set; }
    public int Sensitivity { get; set; }
    public AccountInfo Account { get; set; } = new();
    public bool BlockUninstall { get; set; }
    /// <summary>
    /// Kept as raw JSON objects, so their contents are not validated here.
    /// </summary>
    public JsonObject? RiskClasses { get; set; }
    public JsonObject? LogRequest { get; set; }
}

/// <summary>The account settings, built from the server's settings via From.</summary>
public sealed class AccountSettings
{
    public int ImagesPerMonth { get; set; } = 0;
    public bool Debug { get; set; } = false;
    public bool RateScreenshots { get; set; } = false;
    public bool RedactText { get; set; } = false;
    public bool Deleted { get; set; } = false;
    public int BlurImages { get; set; } = 0;
    public bool TakeSnapshots { get; set; } = false;
    public int Sensitivity { get; set; } = 0;
    public AccountInfo Account { get; set; } = new();
    public bool BlockUninstall { get; set; } = false;
    public JsonObject? RiskClasses { get; set; } = null;
    public JsonObject? LogRequest { get; set; } = null;

    /// <summary>
    /// Copies references: Account, RiskClasses and LogRequest are shared with the source object,
    /// not cloned.
    /// </summary>
    public static AccountSettings From(AccountSettingsFromServer src) => new()
    {
        ImagesPerMonth = src.ImagesPerMonth,
        Debug = src.Debug,
        RateScreenshots = src.RateScreenshots,
        RedactText = src.RedactText,
        Deleted = src.Deleted,
        BlurImages = src.BlurImages,
        TakeSnapshots = src.TakeSnapshots,
        Sensitivity = src.Sensitivity,
        Account = src.Account,
        BlockUninstall = src.BlockUninstall,
        RiskClasses = src.RiskClasses,
        LogRequest = src.LogRequest
    };
}
