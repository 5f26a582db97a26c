using Torderio.App.Logging;
using Torderio.App.Network;
using Torderio.App.Security;
using Torderio.App.Utils;
using System.Security.Cryptography;
using System.Text.Json;
namespace Torderio.App.Settings;

/// <summary>
/// Reasons a shared-settings file fails to load, roughly in the order they can fail: reading,
/// decryption, decoding, required fields, then integrity.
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

/// <summary>
/// Only Unreadable and Invalid are errors; Missing means there was simply nothing to import.
/// </summary>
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
