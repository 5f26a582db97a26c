using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Utils;

namespace Torderio.App.E2EE;

/// <summary>Local store of the end-to-end encryption keys this device holds.</summary>
/// <remarks>
/// The whole key store is DPAPI-protected (LocalMachine scope) with entropy "torderio-e2ee-v1|"
/// (+ the brand name). Writes are serialised by a process lock and a cross-session mutex.
/// Keys are NEVER logged.
/// </remarks>
public sealed class E2EEKeyStore {
    /// <summary>The shared process-wide store; callers go through this singleton.</summary>
    public static E2EEKeyStore Shared { get; } = new E2EEKeyStore();

    /// <summary>
    /// Changing this entropy or the brand name makes existing files unreadable, which resets the
    /// store.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torderio-e2ee-v1|" + BrandSettings.Name);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Same per-user data folder the token cache uses.</summary>
    public static string FilePath => Path.Combine(BrandSettings.DevProfileDirectory ?? BrandSettings.ProgramDataDirectory, "e2ee.dat");

    /// <summary>
    /// Private so that Shared is the only instance and its lock covers all access.
    /// </summary>
    private E2EEKeyStore() { }

    /// <summary>Current key store, lazily loaded from disk and reloaded when the file changed on disk. Mutate through <see cref="Update"/>.</summary>
    public KeyStoreState State { get { lock (_gate) { if (_state == null || FileChangedSinceLoad()) { if (_state != null) AppLogger.Info("E2EEKeyStore: e2ee.dat changed on disk (another session?) — reloading"); _state = LoadLocked(); } return _state; } } }
    private KeyStoreState? _state;
    private readonly object _gate = new();
    /// <summary>
    /// A length is never negative, so -1 cannot collide with a real file.
    /// </summary>
    private long _loadedLength = -1; // file size at last load/save; -1 = no file
    /// <summary>Last write time of the file at last load/save.</summary>
    private DateTime _loadedWriteUtc;
    /// <summary>Named mutex serialising key-store access across sessions.</summary>
    private static readonly Lazy<Mutex?> CrossSession = new(() => { try { return CrossSessionMutex.Create(CrossSessionMutex.GlobalName("E2EE"), out _); } catch (Exception e) { AppLogger.Error($"E2EEKeyStore: cross-session mutex unavailable ({e.Message}) — writes are not serialised across sessions"); return null; } });
    private static readonly TimeSpan HoldTimeout = TimeSpan.FromSeconds(5);
    private static IDisposable? Hold()
    {
        var m = CrossSession.Value;
        // No mutex means callers get null, which the using statements accept as nothing to
        // release.
        if (m == null) return null;
        var held = CrossSessionMutex.TryHold(m, HoldTimeout);
        // On timeout the work goes ahead without the cross-session lock, so two sessions can then
        // write concurrently.
        if (held == null) AppLogger.Warning("E2EEKeyStore: cross-session lock timed out — proceeding unlocked");
        return held;
    }
    private void RecordFileStat()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            if (fi.Exists) { _loadedWriteUtc = fi.LastWriteTimeUtc; _loadedLength = fi.Length; } else { _loadedLength = -1; }
        }
        catch { _loadedLength = -1; }
    }
    private bool FileChangedSinceLoad()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            // A missing file only counts as changed when a file existed at the last load or save.
            if (!fi.Exists) return _loadedLength != -1;
            // Size and write time together stand in for the content; a rewrite keeping both
            // identical is not detected.
            return fi.Length != _loadedLength || fi.LastWriteTimeUtc != _loadedWriteUtc;
        }
        catch { return false; }
    }

    /// <summary>Force the next <see cref="State"/> read to reload from disk.</summary>
    public void DropCachedState() { lock (_gate) _state = null; AppLogger.Info("E2EEKeyStore: dropped cached state — next access reloads from disk"); }

    /// <summary>Replace the state with a fresh empty one and delete the file.</summary>
    public void Reset() { lock (_gate) { using (Hold()) { _state = new KeyStoreState(); _loadedLength = -1; try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception e) { AppLogger.Warning($"E2EEKeyStore: could not delete {FilePath}: {e.Message}"); } } } }

    /// <summary>The one and only mutation path for callers. Holds the process-wide + the cross-session lock, (re)loads from disk first if someone else wrote the file since we last saw it, applies the mutation, persists.</summary>
    public void Update(Action<KeyStoreState> mutate)
    {
        lock (_gate)
        {
            using var _ = Hold();
            // The file is checked again under the cross-session hold, because another session may
            // have saved after this process last loaded; mutating a stale copy would overwrite its
            // keys.
            if (_state == null || FileChangedSinceLoad())
            {
                if (_state != null) AppLogger.Info("E2EEKeyStore: e2ee.dat changed on disk before an update — reloading first");
                _state = LoadLocked();
                // A file that still differs from what was loaded is one the load could not read;
                // saving over it would destroy the device's keys.
                if (FileChangedSinceLoad()) throw new IOException($"E2EEKeyStore: {FilePath} could not be read — not saving over it");
            }
            // The mutation runs under both locks, so it should not call back into State or Update
            // from another thread.
            mutate(_state);
            SaveLocked(_state);
        }
    }

    private KeyStoreState LoadLocked()
    {
        // The stat is taken before reading, so a write by another session during this load differs
        // from the recorded stat and triggers another reload later.
        RecordFileStat();
        try
        {
            if (!File.Exists(FilePath)) return new KeyStoreState();
            var cipher = File.ReadAllBytes(FilePath);
            // Any failure here, such as a foreign entropy or a corrupt file, lands in the catch
            // and yields an empty store.
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            var st = JsonSerializer.Deserialize<KeyStoreState>(plain, Json);
            if (st == null) { AppLogger.Error("E2EEKeyStore: file deserialized to null — starting fresh"); return new KeyStoreState(); }
            // A key store in another format can't be used: start fresh so the device re-enrolls.
            if (st.V != KeyStoreState.CurrentVersion) { AppLogger.Warning($"E2EEKeyStore: keystore format v{st.V} predates NC1 v3 — starting fresh (the device re-enrolls)"); return new KeyStoreState(); }
            return st;
        }
        catch (Exception e)
        {
            // An unreadable file is not deleted; the empty state replaces it on the next save. A
            // read that failed for I/O (a sharing violation, say) is not recorded as loaded, so the
            // next access reads the file again and Update does not save over it.
            AppLogger.Error($"E2EEKeyStore: failed to load {FilePath}: {e.Message} — starting fresh");
            if (e is IOException and not FileNotFoundException) _loadedLength = -1;
            return new KeyStoreState();
        }
    }

    private void SaveLocked(KeyStoreState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        // Unique temp name: per-PID suffix so two concurrent processes don't clobber the same .tmp.
        var tmp = $"{FilePath}.{Environment.ProcessId}.tmp";
        File.WriteAllBytes(tmp, cipher);
        // Move with overwrite replaces the file in one step, so a reader sees the old store or the
        // new one, never a half-written file.
        File.Move(tmp, FilePath, overwrite: true);
        RecordFileStat();
    }
}

/// <summary>Result of device enrollment.</summary>
public sealed class EnrollmentInfo
{
    public string DevSignPk { get; init; } = "";
}
