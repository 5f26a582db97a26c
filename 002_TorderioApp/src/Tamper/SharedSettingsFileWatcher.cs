using System.Runtime.Versioning;
using Torderio.App.Authentication;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.Tamper;

/// <summary>
/// Watches shared.dat for changes made while the tray app is running by anything other than the
/// app itself.
///
/// <para><b>Debounce.</b> Notepad/ide saves commonly arrive as two or three raw notifications
/// (temp → rename → rename-back, or truncate + write); a brief burst coalesces into one pass
/// after <see cref="SettleDelay"/>, and passes queued while one is running collapse into a
/// single re-run so we never tamper twice for the same edit.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class SharedSettingsFileWatcher
{
    /// <summary>
    /// Self-write grace (500 ms) is shorter than the settle delay (750 ms). Suppression is judged
    /// when each raw notification arrives, not when the pass runs.
    /// </summary>
    private static readonly TimeSpan SelfWriteGrace = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(750);

    private static readonly object _gate = new();
    private static FileSystemWatcher? _watcher;
    private static DateTime _selfWriteUntilUtc = DateTime.MinValue;
    private static int _selfWriteCount;
    private static int _passQueued;

    public static void Start()
    {
        lock (_gate)
        {
            // Start is idempotent. A second call while a watcher exists does nothing.
            if (_watcher != null) return;

            var path = SharedSettingsManager.Path;
            var dir = Path.GetDirectoryName(path);
            var file = Path.GetFileName(path);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
            {
                AppLogger.Warning("SharedSettingsFileWatcher: cannot resolve shared.dat path; not starting");
                return;
            }

            try
            {
                Directory.CreateDirectory(dir);
                _watcher = new FileSystemWatcher(dir, file)
                {
                    // Size catches a same-length rewrite stamping the same second on a coarse-LWT
                    // filesystem (FAT/exFAT, some network shares) where LastWrite alone would miss it
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Deleted += OnFileEvent;
                _watcher.Renamed += OnRenamed;
                _watcher.Error += OnError;
                _watcher.EnableRaisingEvents = true;
                AppLogger.Info("SharedSettingsFileWatcher: watching " + path);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"SharedSettingsFileWatcher: failed to start ({ex.Message})");
                // A half-built watcher is disposed and cleared so a later Start can try again.
                _watcher?.Dispose();
                _watcher = null;
            }
        }
    }

    public static void Stop()
    {
        lock (_gate)
        {
            if (_watcher == null) return;
            try
            {
                // Raising is turned off before handlers are detached, so no event fires into a
                // half-torn-down watcher.
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnFileEvent;
                _watcher.Created -= OnFileEvent;
                _watcher.Deleted -= OnFileEvent;
                _watcher.Renamed -= OnRenamed;
                _watcher.Error -= OnError;
                _watcher.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("SharedSettingsFileWatcher: dispose threw: " + ex.Message);
            }

            _watcher = null;
            AppLogger.Info("SharedSettingsFileWatcher: stopped");
        }
    }

    /// <summary>Marks the start of a write to shared.dat made by the app itself.</summary>
    internal static void BeginSelfWrite() => Interlocked.Increment(ref _selfWriteCount);

    internal static void EndSelfWrite()
    {
        // The grace window is armed before the count drops, so there is never a moment where the
        // count is 0 and the window is not yet open.
        lock (_gate) _selfWriteUntilUtc = DateTime.UtcNow + SelfWriteGrace;
        Interlocked.Decrement(ref _selfWriteCount);
    }

    private static void OnFileEvent(object sender, FileSystemEventArgs e) => HandleChange(e.ChangeType.ToString());
    private static void OnRenamed(object sender, RenamedEventArgs e) => HandleChange("Renamed");

    private static void OnError(object sender, ErrorEventArgs e)
    {
        // Watcher errors are only logged and queue no classification pass.
        AppLogger.Warning("SharedSettingsFileWatcher: FSW error: " + e.GetException().Message);
    }

    private static void HandleChange(string changeKind)
    {
        // Suppression is decided per notification, so a foreign edit landing inside the grace
        // window is ignored too.
        if (IsSelfWrite())
        {
            AppLogger.Debug($"SharedSettingsFileWatcher: suppressing self-write ({changeKind})");
            return;
        }

        // 0 → 1 queues; any further change during the settle window collapses into the one
        // pass already queued.
        if (Interlocked.Exchange(ref _passQueued, 1) == 1)
        {
            AppLogger.Debug($"SharedSettingsFileWatcher: {changeKind} coalesced into the queued pass");
            return;
        }

        AppLogger.Info($"SharedSettingsFileWatcher: shared.dat {changeKind} — classifying");
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SettleDelay).ConfigureAwait(false);
                // The flag is cleared before classifying, so a change made during classification
                // queues a fresh pass instead of being dropped.
                Volatile.Write(ref _passQueued, 0);
                await ClassifyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Clearing on failure too keeps one failed pass from blocking every later pass.
                Volatile.Write(ref _passQueued, 0);
                AppLogger.Error($"SharedSettingsFileWatcher: classification pass failed: {ex.Message}");
            }
        });
    }

    private static async Task HandleMissingAsync()
    {
        // The tamper is reported before regeneration, so the report goes out even if regenerating
        // fails or throws.
        AppLogger.Critical("SharedSettingsFileWatcher: shared.dat was deleted outside the app — reporting tamper");
        SharedSettingsManager.ReportTamperFireAndForget("CouldNotLoadSettings (file deleted)");
        await SessionManager.Shared.RegenerateSharedSettingsIfRegisteredAsync("watcher: deleted").ConfigureAwait(false);
    }

    /// <summary>
    /// True while our own Save() is/was writing shared.dat. Outstanding BeginSelfWrite
    /// brackets cover the whole write; EndSelfWrite additionally arms a short grace window
    /// covering the rename chain + watcher notification latency after the last one closes.
    /// </summary>
    private static bool IsSelfWrite()
    {
        // The lock-free count check covers writes in progress. The lock is only taken for the
        // timestamp.
        if (Volatile.Read(ref _selfWriteCount) > 0) return true;
        lock (_gate) return DateTime.UtcNow < _selfWriteUntilUtc;
    }
}
