using System.Text.Json.Serialization;

namespace Torderio.App.Backend.Wire;

/// <summary>Response body of the account-state probe (e2ee_account_v2). AccountExists is client-only and never
///          read from the wire; it defaults to true.</summary>
public sealed class E2eeAccountProbeResponse
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    /// <summary>
    /// Nullable, so an absent alternate id stays null rather than empty.
    /// </summary>
    [JsonPropertyName("altAccountId")] public string? AltAccountId { get; set; }
    [JsonPropertyName("hasIdentity")] public bool HasIdentity { get; set; }
    [JsonPropertyName("hasRecovery")] public bool HasRecovery { get; set; }

    /// <summary>
    /// Only set by client code; it stays true unless a caller marks the account as missing.
    /// </summary>
    [JsonIgnore] public bool AccountExists { get; set; } = true;
}
