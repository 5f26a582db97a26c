/*
 * Builds, encodes and decodes a settings envelope. Build computes a base64 SHA-512 over the fields
 * concatenated in a fixed order and stores it in Sha next to the fields. Encode writes every
 * property, nulls included, as JSON and then base64. Decode reverses this and turns base64 and
 * JSON failures into SharedSettingsException kinds, but it does not check the hash or the required
 * fields; ComputeExpectedSha recomputes the hash from the decoded fields so a caller can compare
 * it with Sha.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torderio.App.Settings;

/// <summary>
/// JSON envelope exchanged between the Service Process and the Service Mirror,
/// carried as base64 and protected by a SHA-512 integrity hash.
/// </summary>
public sealed class SharedSettings
{
    /// <summary>
    /// The JSON names are the wire names read by the other side, so changing any of them breaks
    /// decoding there.
    /// </summary>
    [JsonPropertyName("You")]
    public string Sha { get; init; }

    [JsonPropertyName("better")]
    public string AccountEmail { get; init; }

    [JsonPropertyName("stop")]
    public string DeviceName { get; init; }

    [JsonPropertyName("now")]
    public string DeviceUuid { get; init; }

    [JsonPropertyName("before")]
    public string? Username { get; init; }

    [JsonPropertyName("you")]
    public string? Password { get; init; }

    [JsonPropertyName("trigger")]
    public string Keys { get; init; }

    [JsonPropertyName("another")]
    public string? AltId { get; init; }

    [JsonPropertyName("tamper")]
    public string? DeviceCardId { get; init; }

    /// <summary>
    /// Nullable so that a missing field in decoded JSON shows up as null, which ComputeExpectedSha
    /// rejects.
    /// </summary>
    [JsonPropertyName("alert")]
    public bool? RunAsLaunchAgent { get; init; }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    public static SharedSettings Build(
        string accountEmail,
        string deviceName,
        string deviceUuid,
        string? username,
        string? password,
        string keys,
        string? altId,
        string? deviceCardId,
        bool runAsLaunchAgent)
    {
        var sha = ComputeSha(accountEmail, deviceName, deviceUuid, username, password, keys, altId, deviceCardId, runAsLaunchAgent);
        return new SharedSettings
        {
            Sha = sha,
            AccountEmail = accountEmail,
            DeviceName = deviceName,
            DeviceUuid = deviceUuid,
            Username = username,
            Password = password,
            Keys = keys,
            AltId = altId,
            DeviceCardId = deviceCardId,
            RunAsLaunchAgent = runAsLaunchAgent,
        };
    }

    /// <summary>
    /// Every field must be non-null here, including Username, Password, AltId and DeviceCardId,
    /// which Build accepts as null.
    /// </summary>
    public string ComputeExpectedSha()
    {
        if (AccountEmail is null || DeviceName is null || DeviceUuid is null || Username is null
            || Password is null || Keys is null || AltId is null || DeviceCardId is null
            || RunAsLaunchAgent is null)
        {
            throw new SharedSettingsException(SharedSettingsErrorKind.MissingRequiredFieldsForIntegrityCheck);
        }
        return ComputeSha(
            AccountEmail, DeviceName, DeviceUuid, Username, Password, Keys, AltId, DeviceCardId,
            RunAsLaunchAgent.Value);
    }

    /// <summary>
    /// The output includes Sha, so the receiver gets the hash computed at Build time together with
    /// the fields it covers.
    /// </summary>
    public string Encode()
    {
        var asJson = JsonSerializer.Serialize(this, SerializerOptions);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(asJson));
    }

    public static SharedSettings Decode(string base64)
    {
        byte[] bytes;
        try
        {
            // Trim strips surrounding whitespace and line breaks before base64 decoding.
            bytes = Convert.FromBase64String(base64.Trim());
        }
        catch (FormatException)
        {
            throw new SharedSettingsException(SharedSettingsErrorKind.FailedBase64Decoding);
        }
        try
        {
            // The JSON literal null deserialises to null, which is reported as FailedJsonDecoding
            // just like a parse error.
            return JsonSerializer.Deserialize<SharedSettings>(Encoding.UTF8.GetString(bytes), SerializerOptions)
                ?? throw new SharedSettingsException(SharedSettingsErrorKind.FailedJsonDecoding);
        }
        catch (JsonException ex)
        {
            throw new SharedSettingsException(SharedSettingsErrorKind.FailedJsonDecoding, ex);
        }
    }

    /// <summary>
    /// Null arguments add nothing to the concatenation, so null and "" hash the same. With no
    /// separators, the pairs ("ab", "c") and ("a", "bc") also give the same input string.
    /// </summary>
    private static string ComputeSha(
        string accountEmail,
        string deviceName,
        string deviceUuid,
        string? username,
        string? password,
        string keys,
        string? altId,
        string? deviceCardId,
        bool runAsLaunchAgent)
    {
        // Field order is part of the wire contract.
        var asString = accountEmail + deviceName + deviceUuid + username + password + keys + altId + deviceCardId + (runAsLaunchAgent ? "true" : "false");
        var hash = SHA512.HashData(Encoding.UTF8.GetBytes(asString));
        return Convert.ToBase64String(hash);
    }
}

/// <summary>
/// Kind carries the failure category, and the message includes its name.
/// </summary>
public sealed class SharedSettingsException : Exception
{
    public SharedSettingsErrorKind Kind { get; }

    public SharedSettingsException(SharedSettingsErrorKind kind, Exception? inner = null)
        : base($"SharedSettings error: {kind}", inner)
    {
        Kind = kind;
    }
}

/// <summary>
/// The code here raises FailedBase64Decoding, FailedJsonDecoding and
/// MissingRequiredFieldsForIntegrityCheck.
/// </summary>
public enum SharedSettingsErrorKind
{
    CouldNotLoadSettings,
    CouldNotUnprotect,
    FailedBase64Decoding,
    FailedJsonDecoding,
    MissingEmail,
    MissingDeviceName,
    MissingDeviceUuid,
    MissingUsername,
    MissingPassword,
    MissingKeys,
    MissingAltId,
    MissingDeviceCardId,
    MissingSha512,
    FailedIntegrityCheck,
    MissingRequiredFieldsForIntegrityCheck,
    MissingRequiredFieldsForExport,
    UnknownError
}

public enum SharedSettingsImportOutcome
{
    /// <summary>A shared-settings file was found, decrypted, validated and loaded.</summary>
    Imported,
    /// <summary>No shared-settings file path was provided, or it does not exist. Not an error.</summary>
    Missing,
    /// <summary>The file exists but could not be read or decrypted (permissions, key mismatch...).</summary>
    Unreadable,
    /// <summary>The file was readable but its contents are malformed or incomplete.</summary>
    Invalid,
}
