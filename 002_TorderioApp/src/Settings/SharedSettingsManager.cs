using System.Security.Cryptography;
using System.Text;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Tamper;

namespace Torderio.App.Settings;

/// <summary>
/// The machine-wide copy of this device's identity, <c>shared.dat</c> in ProgramData: a
/// <see cref="SharedSettings"/> payload wrapped with DPAPI (machine scope, the app's entropy), so every
/// Windows account of this computer comes up as the same registered device.
/// </summary>
public sealed class SharedSettingsManager
{
    public static SharedSettingsManager Shared { get; } = new();

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torderio-shared-v1|" + BrandSettings.Name);

    public static string Path => System.IO.Path.Combine(BrandSettings.ProgramDataDirectory, "shared.dat");

    public static bool Exists => File.Exists(Path);

    private SharedSettingsManager() { }

    /// <summary>Writes the file from GlobalSettings; every field must be set.</summary>
    public async Task ExportAsync()
    {
        string? email = GlobalSettings.GetAccountEmail(), deviceName = GlobalSettings.GetDeviceName(),
            deviceUuid = GlobalSettings.GetDeviceUUID(), username = GlobalSettings.GetUsername(),
            password = GlobalSettings.GetPassword(), keys = GlobalSettings.GetKeys(),
            altId = GlobalSettings.GetAltAccountId(), deviceCardId = GlobalSettings.GetDeviceCardId();
        if (email is null || deviceName is null || deviceUuid is null || username is null || password is null
            || keys is null || altId is null || deviceCardId is null)
            throw new SharedSettingsException(SharedSettingsErrorKind.MissingRequiredFieldsForExport);

        var payload = SharedSettings.Build(email, deviceName, deviceUuid, username, password, keys, altId,
            deviceCardId, GlobalSettings.GetEnableAutolaunch()).Encode();
        var tmp = Path + ".tmp";
        SharedSettingsFileWatcher.BeginSelfWrite();
        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            await File.WriteAllBytesAsync(tmp, ProtectPayload(payload)).ConfigureAwait(false);
            File.Move(tmp, Path, overwrite: true);
        }
        finally
        {
            SharedSettingsFileWatcher.EndSelfWrite();
        }
        AppLogger.Info("SharedSettingsManager: exported " + Path);
    }

    /// <summary>Reads the file into GlobalSettings. Only Unreadable and Invalid are errors.</summary>
    public async Task<SharedSettingsImportOutcome> ImportAsync()
    {
        if (!Exists) return SharedSettingsImportOutcome.Missing;
        string payload;
        try
        {
            payload = UnprotectPayload(await File.ReadAllBytesAsync(Path).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SharedSettingsManager: shared.dat could not be read or unprotected ({ex.Message})");
            return SharedSettingsImportOutcome.Unreadable;
        }

        SharedSettings s;
        try
        {
            s = SharedSettings.Decode(payload);
            Validate(s);
        }
        catch (SharedSettingsException ex)
        {
            AppLogger.Error($"SharedSettingsManager: shared.dat is invalid ({ex.Kind})");
            return SharedSettingsImportOutcome.Invalid;
        }

        GlobalSettings.SetAccountEmail(s.AccountEmail);
        GlobalSettings.SetDeviceName(s.DeviceName);
        GlobalSettings.SetDeviceUUID(s.DeviceUuid);
        GlobalSettings.SetUsername(s.Username);
        GlobalSettings.SetPassword(s.Password);
        GlobalSettings.SetKeys(s.Keys);
        GlobalSettings.SetAltAccountId(s.AltId);
        GlobalSettings.SetDeviceCardId(s.DeviceCardId);
        GlobalSettings.SetEnableAutolaunch(s.RunAsLaunchAgent ?? false);
        AppLogger.Info("SharedSettingsManager: imported " + Path);
        return SharedSettingsImportOutcome.Imported;
    }

    /// <summary>Throws a <see cref="SharedSettingsException"/> naming the first missing field, or a failed hash.</summary>
    public static void Validate(SharedSettings s)
    {
        if (string.IsNullOrEmpty(s.AccountEmail)) throw new SharedSettingsException(SharedSettingsErrorKind.MissingEmail);
        if (string.IsNullOrEmpty(s.DeviceName)) throw new SharedSettingsException(SharedSettingsErrorKind.MissingDeviceName);
        if (string.IsNullOrEmpty(s.DeviceUuid)) throw new SharedSettingsException(SharedSettingsErrorKind.MissingDeviceUuid);
        if (s.Username is null) throw new SharedSettingsException(SharedSettingsErrorKind.MissingUsername);
        if (s.Password is null) throw new SharedSettingsException(SharedSettingsErrorKind.MissingPassword);
        if (s.Keys is null) throw new SharedSettingsException(SharedSettingsErrorKind.MissingKeys);
        if (s.AltId is null) throw new SharedSettingsException(SharedSettingsErrorKind.MissingAltId);
        if (s.DeviceCardId is null) throw new SharedSettingsException(SharedSettingsErrorKind.MissingDeviceCardId);
        if (string.IsNullOrEmpty(s.Sha)) throw new SharedSettingsException(SharedSettingsErrorKind.MissingSha512);
        if (s.ComputeExpectedSha() != s.Sha) throw new SharedSettingsException(SharedSettingsErrorKind.FailedIntegrityCheck);
    }

    /// <summary>Wraps an encoded payload as shared.dat stores it; <see cref="UnprotectPayload"/> undoes it.</summary>
    public static byte[] ProtectPayload(string base64) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(base64), Entropy, DataProtectionScope.LocalMachine);

    internal static string UnprotectPayload(byte[] wrapped) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.LocalMachine));

    public static void ReportTamperFireAndForget(string reason) =>
        _ = TampTamp.ReportTamperAsync(new TamperType.SharedSettingsFileTamper(reason));
}
