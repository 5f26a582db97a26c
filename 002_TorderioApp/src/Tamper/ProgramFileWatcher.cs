using System.Diagnostics;
using Torderio.App.KeepAlive;
using Torderio.App.Logging;
using Torderio.App.Utils;

namespace Torderio.App.Tamper;

/// <summary>
/// SELF-PROTECTION FILE WATCHER.
///
/// Watches our own EXE (and the files we ship alongside it) for writes, size
/// changes, and renames, so a write is caught while the process is alive.
///
/// Why we don't rely on ACLs alone: a local admin can take ownership and
/// rewrite Torderio.exe on disk while our process holds it open. NTFS
/// ACLs cannot stop that — the ownership chain is the break.
///
/// Reported as <see cref="TamperType.ProgramFileModified"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ProgramFileWatcher
{
    /// <summary>
    /// Per-file report debounce. 30s window is long enough for a legitimate
    /// installer pass to land all the changed bytes even on slow disks; short
    /// enough that a tamper-loop attacker can't slip through with gaps
    /// between writes.
    /// </summary>
    private static readonly TimeSpan PerFileDebounce = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Null means the watcher is stopped. Start and Stop swap it only while holding _gate.
    /// </summary>
    private static FileSystemWatcher? _watcher;
    private static readonly HashSet<string> _watchedFileNames
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last report time per file name for the debounce. Stop clears it, so a restart
    /// reports at once.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastFiredByFile
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _gate = new();

    /// <summary>File name of the running EXE — derived, never hardcoded.</summary>
    private static readonly string OwnExeFileName = Path.GetFileName(
        Process.GetCurrentProcess().MainModule?.FileName ?? "") is { Length: > 0 } n
        ? n
        : "App.exe";

    /// <summary>
    /// Starts watching our program directory. Idempotent — second call is a
    /// quiet no-op.
    /// </summary>
    public static void Start()
    {
        lock (_gate)
        {
            // Stays idempotent even when called from several threads, because the check and the
            // assignment happen under the same lock.
            if (_watcher != null) return;

            var baseDir = AppContext.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir))
            {
                AppLogger.Warning(
                    $"ProgramFileWatcher: base dir missing ({baseDir}); not starting");
                return;
            }

            // Watch our own EXE and the handful of files we ship alongside it.
            // Subdirectories are caught via the FSW's IncludeSubdirectories.
            // OwnExeFileName is derived from the running process —
            // dev runs show "App.exe", branded builds show the
            // branded name.
            _watchedFileNames.Clear();
            // The set holds bare file names and matching ignores directories. A file with one of
            // these names in any subdirectory counts as a watched file too.
            _watchedFileNames.Add(OwnExeFileName);
            _watchedFileNames.Add("Torderio.Service.exe");
            _watchedFileNames.Add("Yolo26n_21class_640.onnx.enc");
            _watchedFileNames.Add("amplifyconfiguration.json");

            try
            {
                // NotifyFilter has no deletion flag and Deleted is not subscribed, so deleting a
                // watched file is never reported here.
                _watcher = new FileSystemWatcher(baseDir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                                   | NotifyFilters.Size
                                   | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Renamed += OnRenamed;
                _watcher.Error   += OnError;
                _watcher.EnableRaisingEvents = true;
                AppLogger.Info(
                    $"ProgramFileWatcher: watching {baseDir} for {_watchedFileNames.Count} files");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"ProgramFileWatcher: failed to start ({ex.Message})");
                // A constructor or subscription failure leaves _watcher null, so a later Start can
                // try again.
                _watcher?.Dispose();
                _watcher = null;
            }
        }
    }

    /// <summary>Stops watching. Safe to call multiple times.</summary>
    public static void Stop()
    {
        lock (_gate)
        {
            if (_watcher == null) return;
            try
            {
                // Events are turned off before unsubscribing so no new callback starts while the
                // watcher is being disposed.
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnFileEvent;
                _watcher.Created -= OnFileEvent;
                _watcher.Renamed -= OnRenamed;
                _watcher.Error   -= OnError;
                _watcher.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("ProgramFileWatcher: dispose threw: " + ex.Message);
            }
            _watcher = null;
            _lastFiredByFile.Clear();
            AppLogger.Info("ProgramFileWatcher: stopped");
        }
    }

    private static void OnFileEvent(object sender, FileSystemEventArgs e)
        => HandleChange(e.FullPath, e.ChangeType.ToString());

    /// <summary>
    /// Only the new path is checked. Renaming a watched file to another name doesn't match the set;
    /// renaming another file to a watched name does.
    /// </summary>
    private static void OnRenamed(object sender, RenamedEventArgs e)
        => HandleChange(e.FullPath, "Renamed");

    private static void OnError(object sender, ErrorEventArgs e)
        => AppLogger.Warning(
            "ProgramFileWatcher: FSW error: " + e.GetException().Message);

    private static void HandleChange(string fullPath, string changeKind)
    {
        var fileName = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(fileName)) return;

        // Only act on files we explicitly opted into watching. Runtime
        // DLLs, NuGet caches etc. churn constantly and would generate
        // false positives here.
        if (!_watchedFileNames.Contains(fileName)) return;

        // A legitimate upgrade overwrites the binaries, which this watcher
        // sees as "write to a watched file". Reporting that would be a
        // false positive.
        if (ServiceLauncher.IsUpgradeInProgress())
        {
            AppLogger.Debug(
                $"ProgramFileWatcher: ignored '{fileName}' {changeKind} during upgrade window");
            return;
        }

        // The timestamp is written before the primary-instance check. A secondary instance
        // therefore also suppresses that file for 30 s even though it doesn't report.
        lock (_gate)
        {
            var now = TrustedTime.Now;
            // Changes to the same file within 30 s count once. A burst of writes at t=0s, 5s and
            // 29s gives one report; a write at 31s gives another.
            if (_lastFiredByFile.TryGetValue(fileName, out var last)
                && now - last < PerFileDebounce)
                return;
            _lastFiredByFile[fileName] = now;
        }

        AppLogger.Critical($"ProgramFileWatcher: '{fileName}' {changeKind} — reporting tamper");

        // Fire-and-forget — we're being called from an FSW notification
        // thread we should return promptly from.
        _ = Task.Run(async () =>
        {
            // The watched files are shared by every App process a user runs,
            // so a write triggers the same event in each of them. Wait for the
            // primary-instance election to settle, then let ONLY the elected
            // primary report; a secondary stays quiet.
            try
            {
                // A slow election can stall this pool thread for up to 6 s, which is why it runs
                // outside the notification callback.
                PrimaryInstance.WaitForElection(TimeSpan.FromSeconds(6));
                if (!PrimaryInstance.IsPrimary)
                {
                    AppLogger.Info(
                        $"ProgramFileWatcher: '{fileName}' change seen by a secondary instance — the primary reports it");
                    return;
                }

                await TampTamp.ReportTamperAsync(
                    new TamperType.ProgramFileModified(fileName)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "ProgramFileWatcher: tamper report for '" + fileName + "' threw: " + ex.Message);
            }
        });
    }
}
