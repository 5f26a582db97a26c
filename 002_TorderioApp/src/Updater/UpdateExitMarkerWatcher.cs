using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Torderio.App.Brand;
using Torderio.App.KeepAlive;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;

namespace Torderio.App.Updater;

/// <summary>
/// Service→GUI side of the install handshake. The keep-alive service writes an exit marker right
/// before it installs an update; a FileSystemWatcher on the marker fires <see cref="OnMarker"/> and the
/// app exits through its normal exit path (<c>RequestRealExitFromBackground</c>).
///
/// A marker older than two minutes is from a long-gone install attempt and is ignored.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UpdateExitMarkerWatcher
{
    /// <summary>A marker older than this is from a dead/long-gone install attempt; don't honour it.</summary>
    private static readonly TimeSpan MaxMarkerAge = TimeSpan.FromMinutes(2);

    private static readonly object _gate = new();
    private static FileSystemWatcher? _watcher;
    /// <summary>
    /// 0 until the first fresh marker is seen, then 1. CompareExchange lets only one handler call
    /// request the exit, even when Created and Changed both fire.
    /// </summary>
    private static int _fired; // interlocked; one cascade per process

    /// <summary>Begin watching. Safe to call once at startup; idempotent.</summary>
    public static void Start()
    {
        lock (_gate)
        {
            if (_watcher is not null) return;
            // Dev trees never receive a handoff.
            if (!BrandSettings.LooksLikeInstalledTree())
            {
                AppLogger.Debug("UpdateExitMarkerWatcher: dev tree, not watching");
                return;
            }

            var markerPath = ServiceLauncher.UpdateExitMarkerPath;
            var dir = Path.GetDirectoryName(markerPath);
            var file = Path.GetFileName(markerPath);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
            {
                AppLogger.Warning("UpdateExitMarkerWatcher: cannot resolve marker path; not starting");
                return;
            }

            try
            {
                // FileSystemWatcher throws when its directory does not exist.
                Directory.CreateDirectory(dir); // watching a non-existent dir throws
                _watcher = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                };
                _watcher.Created += OnMarker;
                _watcher.Changed += OnMarker;
                _watcher.Error += OnError;
                _watcher.EnableRaisingEvents = true;
                AppLogger.Info($"UpdateExitMarkerWatcher: watching {markerPath}");

                // The marker may already exist by the time we start up.
                if (File.Exists(markerPath))
                {
                    // Handles a marker written before the watcher started, since no Created event
                    // will come for it. OnMarker ignores both of its arguments, so passing nulls
                    // is harmless.
                    OnMarker(null, null!);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"UpdateExitMarkerWatcher: failed to start ({ex.Message})");
                _watcher?.Dispose();
                _watcher = null;
            }
        }
    }

    /// <summary>Stop watching.</summary>
    public static void Stop()
    {
        lock (_gate)
        {
            if (_watcher is null) return;
            try
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Created -= OnMarker;
                _watcher.Changed -= OnMarker;
                _watcher.Error -= OnError;
                _watcher.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"UpdateExitMarkerWatcher: dispose threw: {ex.Message}");
            }
            _watcher = null;
        }
    }

    private static void OnMarker(object? sender, FileSystemEventArgs e)
    {
        try
        {
            var path = ServiceLauncher.UpdateExitMarkerPath;
            if (!File.Exists(path)) return;
            // A marker is honoured only if it is at most 2 minutes old, judged by its last write
            // time. This keeps an old leftover from shutting the app down on every start.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
            if (age > MaxMarkerAge)
            {
                AppLogger.Warning($"UpdateExitMarkerWatcher: ignoring stale exit marker ({age.TotalMinutes:F0} min old)");
                return;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"UpdateExitMarkerWatcher: could not stat marker: {ex.Message}");
            return;
        }

        if (Interlocked.CompareExchange(ref _fired, 1, 0) != 0)
        {
            return;
        }

        AppLogger.Info("UpdateExitMarkerWatcher: keep-alive service is about to install an update — exiting cleanly");
        // Called before the exit request, so the exit the service asked for is not handled as a
        // tamper shutdown.
        ShutdownHandler.SuppressShutdownTamper();
        var app = App.Current;
        if (app is not null)
        {
            app.RequestRealExitFromBackground();
        }
    }

    private static void OnError(object sender, ErrorEventArgs e)
    {
        AppLogger.Warning($"UpdateExitMarkerWatcher: FSW error: {e.GetException().Message}");
    }
}
