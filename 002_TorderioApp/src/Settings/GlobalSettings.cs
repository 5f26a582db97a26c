/*
 * Keeps settings in memory as a case-sensitive map of JSON values and persists them as one JSON
 * object in settings.json. Load reads the file once. After that, the typed getters read only from
 * memory and return their fallback when a key is absent or holds the wrong JSON kind. Every setter
 * replaces one entry and then rewrites the whole file through Save, so Load should run before any
 * setter; otherwise the keys already on disk are overwritten. The password is stored as base64 of
 * bytes protected for the current Windows user, and MetricsCounter keeps its timestamp lists here
 * through GetLongArray and SetLongArray.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.ObjectDetection;
using Torderio.App.Utils;

namespace Torderio.App.Settings;

public static class GlobalSettings
{
    /// <summary>
    /// Floor used by SensitivityLevelToConfidenceThreshold for any sensitivity level outside 0 to
    /// 3.
    /// </summary>
    public const float MinConfidenceThreshold = 0.15f;

    /// <summary>
    /// Serialises Load and Save so that a file read and a file rewrite never interleave; single
    /// dictionary updates in the setters are not taken under it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly ConcurrentDictionary<string, JsonElement> _values = new(StringComparer.Ordinal);

    private static string? _filePath;
    /// <summary>
    /// Set even when loading fails, so a corrupt or unreadable file is never re-read; the next Save
    /// replaces it with the in-memory keys.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Resolved once on first use; when a dev profile directory is set it takes precedence over the
    /// local app-data directory.
    /// </summary>
    public static string FilePath => _filePath ??= Path.Combine(
        BrandSettings.DevProfileDirectory ?? BrandSettings.LocalAppDataDirectory,
        "settings.json");

    public static void Load()
    {
        lock (Gate)
        {
            if (_loaded) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath))
                {
                    using var fs = File.OpenRead(FilePath);
                    // The root must be a JSON object; malformed JSON or any other root kind throws
                    // and ends up in the catch below, leaving the store empty.
                    using var doc = JsonDocument.Parse(fs);
                    foreach (var p in doc.RootElement.EnumerateObject())
                        _values[p.Name] = p.Value.Clone();
                    AppLogger.Info($"GlobalSettings loaded {_values.Count} keys from {FilePath}");
                }
                else
                {
                    AppLogger.Info("GlobalSettings: no existing file, starting fresh");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"GlobalSettings load failed: {ex.Message} — continuing with empty store");
            }
            _loaded = true;
        }
    }

    public static void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // File.Create truncates the existing file, so the full map is written out on each
                // call rather than merged with what is on disk.
                using var fs = File.Create(FilePath);
                using var w = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true });
                w.WriteStartObject();
                // Enumerating the concurrent dictionary does not block setters on other threads,
                // so a value set during a save may or may not be included in this write.
                foreach (var kv in _values)
                {
                    w.WritePropertyName(kv.Key);
                    kv.Value.WriteTo(w);
                }
                // The writer is disposed, and so flushed, before the file stream, because using
                // declarations dispose in reverse order.
                w.WriteEndObject();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"GlobalSettings save failed: {ex.Message}");
            }
        }
    }

    public static string? GetAccountEmail() => GetString("accountEmail");
    public static void SetAccountEmail(string? v) => Set("accountEmail", v);

    public static string? GetDeviceName() => GetString("deviceName");
    public static void SetDeviceName(string? v) => Set("deviceName", v);

    public static string? GetDeviceUUID() => GetString("deviceUUID");
    public static void SetDeviceUUID(string? v) => Set("deviceUUID", v);

    public static string? GetUsername() => GetString("username");
    public static void SetUsername(string? v) => Set("username", v);

    // The password is kept DPAPI-protected for this user, never in clear in settings.json.
    public static string? GetPassword() => UnprotectPassword(GetString("password"));
    /// <summary>
    /// A null value removes the key. Otherwise the UTF-8 bytes are protected with
    /// DataProtectionScope.CurrentUser, so only the same Windows user account can unprotect them.
    /// </summary>
    public static void SetPassword(string? v) => Set("password", v is null ? null
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(v), null, DataProtectionScope.CurrentUser)));

    public static string? GetKeys() => GetString("keyskeys");
    public static void SetKeys(string? v) => Set("keyskeys", v);

    public static string? GetAltAccountId() => GetString("altAccountId");
    public static void SetAltAccountId(string? v) => Set("altAccountId", v);

    public static string? GetDeviceCardId() => GetString("deviceCardId");
    public static void SetDeviceCardId(string? v) => Set("deviceCardId", v);

    public static bool GetEnableAutolaunch() => GetBool("autolaunch", false);
    public static void SetEnableAutolaunch(bool v) => Set("autolaunch", v);

    public static bool GetLoggedOut() => GetBool("loggedOut", false);
    public static void SetLoggedOut(bool v) => Set("loggedOut", v);

    public static bool GetDeviceRemovedFromAccount() => GetBool("deviceRemovedFromAccount", false);
    public static void SetDeviceRemovedFromAccount(bool v) => Set("deviceRemovedFromAccount", v);

    public static int GetImagesPerMonth() => GetInt("imagesPerMonth", 2000);
    public static void SetImagesPerMonth(int v) => Set("imagesPerMonth", v);

    public static bool GetDoTextRedaction() => GetBool("doTextRedaction", true);
    public static void SetDoTextRedaction(bool v) => Set("doTextRedaction", v);

    public static int GetImageBlurIntensity() => GetInt("imageBlurIntensity", 0);
    public static void SetImageBlurIntensity(int v) => Set("imageBlurIntensity", v);

    /// <summary>
    /// The value is stored as a JSON number from the float overload and read back as a double
    /// before the cast; 0.5 is returned when the key is unset.
    /// </summary>
    public static float GetConfidenceThreshold() => (float)GetDouble("confidenceThreshold", 0.5);
    public static void SetConfidenceThreshold(float v) => Set("confidenceThreshold", v);

    public static string? GetRiskClassesJson() => GetString("riskClasses");
    public static void SetRiskClassesJson(string? v) => Set("riskClasses", v);

    public static IReadOnlyDictionary<string, bool> GetRiskClasses() => RiskClasses.FromJson(GetRiskClassesJson());

    public static bool GetDebug() => GetBool("debug", false);
    public static void SetDebug(bool v) => Set("debug", v);

    public static bool GetMonitoringEnabled() => GetBool("monitoringEnabled", true);
    public static void SetMonitoringEnabled(bool v) => Set("monitoringEnabled", v);

    public static long GetAccountExpirationDate() => GetLong("accountExpirationDate", 0L);
    public static void SetAccountExpirationDate(long v) => Set("accountExpirationDate", v);

    public static bool GetBlockTamper() => GetBool("blockTamper", false);
    public static void SetBlockTamper(bool v) => Set("blockTamper", v);

    public static bool GetIsAutoUpdateCheckingDisabled() => GetBool("isAutoUpdateCheckingDisabled", false);
    public static void SetIsAutoUpdateCheckingDisabled(bool v) => Set("isAutoUpdateCheckingDisabled", v);

    public static long GetLastUpdateCheckTimeMs() => GetLong("lastUpdateCheckTimeMs", 0L);
    public static void SetLastUpdateCheckTimeMs(long v) => Set("lastUpdateCheckTimeMs", v);

    public static long GetLastRecordedLogonTimeMs() => GetLong("lastRecordedLogonTimeMs", 0L);
    public static void SetLastRecordedLogonTimeMs(long v) => Set("lastRecordedLogonTimeMs", v);

    public static bool GetDoRateScreenshots() => GetBool("doRateScreenshots", true);
    public static void SetDoRateScreenshots(bool v) => Set("doRateScreenshots", v);

    /// <summary>
    /// Compares the stored expiration with Timestamper.GetTimestamp, so both must use the same
    /// units for this result to mean anything.
    /// </summary>
    public static bool HasActiveSubscription() =>
        GetAccountExpirationDate() > Timestamper.GetTimestamp();

    /// <summary>
    /// A higher sensitivity gives a lower threshold: level 0 maps to 0.7, level 3 maps to 0.25, and
    /// levels such as 4 or -1 map to 0.15.
    /// </summary>
    public static float SensitivityLevelToConfidenceThreshold(int sensitivity) => sensitivity switch
    {
        0 => 0.7f,
        1 => 0.55f,
        2 => 0.4f,
        3 => 0.25f,
        _ => MinConfidenceThreshold,
    };

    /// <summary>
    /// All three values must be non-empty; a missing or empty device name alone makes the result
    /// false.
    /// </summary>
    public static bool CheckForPriorRegistration() =>
        !string.IsNullOrEmpty(GetAccountEmail())
        && !string.IsNullOrEmpty(GetDeviceName())
        && !string.IsNullOrEmpty(GetDeviceUUID());

    /// <summary>
    /// Only JSON strings count; a number stored under a string key reads as null rather than being
    /// converted.
    /// </summary>
    private static string? GetString(string key) =>
        _values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Reverses SetPassword by decoding base64 and unprotecting with the current-user scope; null
    /// passes through as null.
    /// </summary>
    private static string? UnprotectPassword(string? stored)
    {
        if (stored is null) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        // A password that an earlier version stored in clear is read as it is.
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return stored; }
    }

    /// <summary>
    /// Only the JSON literals true and false count, so a stored string such as "true" yields the
    /// fallback.
    /// </summary>
    private static bool GetBool(string key, bool fallback) =>
        _values.TryGetValue(key, out var v)
        && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean()
            : fallback;

    /// <summary>
    /// A number outside Int32 range or with a fraction, such as 2.5, yields the fallback rather
    /// than a truncated value.
    /// </summary>
    private static int GetInt(string key, int fallback) =>
        _values.TryGetValue(key, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n)
            ? n : fallback;

    private static double GetDouble(string key, double fallback) =>
        _values.TryGetValue(key, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var n)
            ? n
            : fallback;

    private static long GetLong(string key, long fallback) =>
        _values.TryGetValue(key, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var n)
            ? n
            : fallback;

    /// <summary>
    /// Null removes the key, so it is dropped from the file and GetString then returns null.
    /// </summary>
    private static void Set(string key, string? value)
    {
        if (value is null)
            _values.TryRemove(key, out _);
        else
            _values[key] = ToElement(value);
        Save();
    }

    /// <summary>
    /// Each Set overload writes the whole file through Save on every call, so setting several
    /// values costs one file rewrite each.
    /// </summary>
    private static void Set(string key, bool value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    private static void Set(string key, int value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    private static void Set(string key, float value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    private static void Set(string key, double value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    private static void Set(string key, long value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    /// <summary>
    /// One bad element makes the whole result empty rather than partial: [1, "x", 3] returns an
    /// empty array, not [1, 3].
    /// </summary>
    public static long[] GetLongArray(string key)
    {
        if (!_values.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<long>();

        var len = v.GetArrayLength();
        var arr = new long[len];
        var idx = 0;
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out var n))
                return Array.Empty<long>();
            arr[idx++] = n;
        }
        return arr;
    }

    public static void SetLongArray(string key, long[] value)
    {
        _values[key] = ToElement(value);
        Save();
    }

    /// <summary>
    /// Serialises the value and parses the bytes back so the stored element is a standalone copy;
    /// Clone detaches it from the document disposed at the end.
    /// </summary>
    private static JsonElement ToElement<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }
}
