namespace Torderio.App.Backend.Wire;

/// <summary>Alternate account id and JWT pair for E2EE.</summary>
public sealed class E2EEJWTInfo
{
    /// <summary>
    /// Both default to empty strings, so a missing value cannot be told apart from an empty one.
    /// </summary>
    public string AltAccountId { get; set; } = "";
    public string Jwt { get; set; } = "";
}
