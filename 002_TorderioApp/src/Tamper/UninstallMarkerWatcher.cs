/*
 * Watches the marker file's folder and runs the uninstall handler, with its default budget,
 * whenever that file is created or written. Start and Stop share one watcher under a lock, so
 * repeated Start calls do nothing until Stop disposes and clears it. Start also fires the handler
 * at once if the marker already exists, which covers a file written before watching began.
 */
namespace Torderio.App.Tamper
{
  using System;
  using System.IO;
  using System.Runtime.Versioning;
  using Logging;
  using KeepAlive;
  using Lifecycle;

  /// <summary>
  /// Watches <see cref="ServiceLauncher.UninstallMarkerPath"/> for the service's uninstall-time reporter marker file.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public static class UninstallMarkerWatcher
  {
    private static readonly object _gate = new();
    private static FileSystemWatcher? _watcher;

    public static void Start()
    {
      lock (_gate)
      {
        // Only one watcher may exist, so a second Start returns without changes.
        if (_watcher != null) return;
        var marker = ServiceLauncher.UninstallMarkerPath;
        var folder = Path.GetDirectoryName(marker);
        var file = Path.GetFileName(marker);
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file))
        {
          AppLogger.Warning("UninstallMarkerWatcher: cannot resolve marker path; not starting");
          return;
        }
        try
        {
          // The folder is created first because a FileSystemWatcher cannot be built on a directory
          // that does not exist.
          Directory.CreateDirectory(folder);
          _watcher = new FileSystemWatcher(folder, file)
          {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
          };
          _watcher.Created += OnMarker;
          _watcher.Changed += OnMarker;
          _watcher.Error += OnError;
          _watcher.EnableRaisingEvents = true;
          AppLogger.Info("UninstallMarkerWatcher: watching " + marker);
          // The handler is called directly for an existing marker, with null sender and args,
          // which OnMarker ignores.
          if (File.Exists(marker)) OnMarker(null, null!);
        }
        catch (Exception e)
        {
          AppLogger.Error("UninstallMarkerWatcher: failed to start (" + e.Message + ")");
          // Leaving the field null lets a later Start try again.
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
          _watcher.EnableRaisingEvents = false;
          _watcher.Created -= OnMarker;
          _watcher.Changed -= OnMarker;
          _watcher.Error -= OnError;
          _watcher.Dispose();
        }
        catch (Exception e) { AppLogger.Warning("UninstallMarkerWatcher: dispose threw: " + e.Message); }
        // The field is cleared even if disposal threw, so Start can build a fresh watcher.
        _watcher = null;
        AppLogger.Info("UninstallMarkerWatcher: stopped");
      }
    }

    private static void OnMarker(object? sender, FileSystemEventArgs e)
    {
      AppLogger.Warning("UninstallMarkerWatcher: uninstall marker observed — running uninstall handler");
      // This runs synchronously on the watcher's event thread, and because both Created and
      // Changed are subscribed, one marker write can call it more than once.
      UninstallHandler.RecordUninstallBlocking(UninstallHandler.DefaultBudget);
    }

    private static void OnError(object? sender, ErrorEventArgs e)
    {
      AppLogger.Warning("UninstallMarkerWatcher: FSW error: " + e.GetException()?.Message);
    }
  }
}
