using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.KeepAlive;

/// <summary>
/// Helper for the exe to spawn the UserMonitor child, verify the
/// keep-alive Windows Service, and manage the marker files in
/// ProgramData that the service reads.
/// </summary>
public static class ServiceLauncher
{
    /// <summary>
    /// Marker files are identified by fixed names under ProgramDataDirectory, so any process
    /// reading or writing a marker must use the same name.
    /// </summary>
    private static string UpgradeMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "jdB5aIr3MOFpZyQ990NqbYZ7zGOQ8TFk");

    private static string DeviceUuidMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "deviceUUID");

    private static string TamperMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "lkj34509asldkfj304896uldkfjglkejdr");

    internal static string UninstallMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "bJ8Z0OrxmkjfWvNisEzyPQQGqTpMPcF5HdwcNp6GREgNAgWB");

    /// <summary>
    /// Marker written around an update-driven exit.
    /// </summary>
    internal static string UpdateExitMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "pN4kR8wZ2vX7mQ1tL5bH9cJ3dF6gA0sE");

    /// <summary>
    /// Present when auto-launch is DISABLED. No marker means
    /// auto-launch is enabled.
    /// </summary>
    private static string AutoLaunchDisabledMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "Xq7n2vBp9mTzR4kY8aL3wH6dF1cE5sA0");

    /// <summary>
    /// Sentinel marking that <see cref="InitializeAutoLaunchDefault"/>
    /// has already run on this device — first-run init only. Without
    /// it, every launch that sees the disabled-marker absent would
    /// re-disable.
    /// </summary>
    private static string AutoLaunchInitializedMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "aZ7pK2mWq9xT4vN8rB3yH6dF1cE5sA0j");

    /// <summary>
    /// Shutdown/logoff breadcrumb, suffixed with the current process's
    /// session id so each session has its own marker.
    /// </summary>
    private static string SessionEndingMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory,
                        "hT6yU3sE9nD2wQ8kX5rB1mV4pL7cJ0aG-" + CurrentSessionId);

    /// <summary>
    /// Falls back to 0 if the session id cannot be read, so the session-ending marker path is still
    /// well formed.
    /// </summary>
    private static uint CurrentSessionId
    {
        get
        {
            // Each call reads the session id again, so the marker path in MarkSessionEnding and
            // ClearSessionEnding is computed on every access.
            try { return (uint)Process.GetCurrentProcess().SessionId; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Drop the session-ending marker.
    /// </summary>
    public static void MarkSessionEnding()
    {
        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            // The content is an ISO 8601 UTC timestamp; the file's presence is the signal and the
            // text records when it was written.
            File.WriteAllText(SessionEndingMarkerPath, DateTime.UtcNow.ToString("O"));
            AppLogger.Info($"MarkSessionEnding: wrote {SessionEndingMarkerPath} (session {CurrentSessionId})");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"MarkSessionEnding failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Remove our own session-ending marker when the session end was
    /// vetoed.
    /// </summary>
    public static void ClearSessionEnding()
    {
        try
        {
            // A missing marker is a normal no-op, not an error.
            if (!File.Exists(SessionEndingMarkerPath))
                return;
            File.Delete(SessionEndingMarkerPath);
            AppLogger.Info($"ClearSessionEnding: deleted {SessionEndingMarkerPath} (session end vetoed)");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"ClearSessionEnding failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Spawn <c>Torderio.UserMonitor.exe</c> from our install
    /// directory, passing our own pid as <c>args[0]</c>.
    /// </summary>
    public static void SpawnUserMonitor()
    {
        // Resolved against the app's own base directory, so the child comes from the same install
        // layout as this exe.
        var exe = Path.Combine(AppContext.BaseDirectory, "Torderio.UserMonitor.exe");
        if (!File.Exists(exe))
        {
            // Dev build path — a missing exe locally means we're not
            // running from the installer layout. Logged but not
            // escalated.
            AppLogger.Debug($"SpawnUserMonitor: {exe} not found — skipping (dev build?)");
            return;
        }

        try
        {
            // The pid argument identifies this process to the child. Disposing the handle does not
            // stop the child.
            using var userMonitor = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = Environment.ProcessId.ToString(),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            // Process.Start can return null, so the pid is logged with null propagation.
            AppLogger.Info($"Spawned UserMonitor pid={userMonitor?.Id}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"SpawnUserMonitor failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Drop a "we're about to quit for an upgrade" marker. While it is
    /// under 60s old, <see cref="IsUpgradeInProgress"/> reports true.
    /// </summary>
    public static void PauseForUpgrade()
    {
        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            // IsUpgradeInProgress measures freshness from the last write time, so rewriting this
            // file restarts its 60s window.
            File.WriteAllText(UpgradeMarkerPath, DateTime.UtcNow.ToString("O"));
            AppLogger.Info($"PauseForUpgrade: wrote {UpgradeMarkerPath}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"PauseForUpgrade failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clear the upgrade-in-progress marker.
    /// </summary>
    public static void ResumeAfterUpgrade()
    {
        try
        {
            if (File.Exists(UpgradeMarkerPath))
            {
                File.Delete(UpgradeMarkerPath);
                AppLogger.Info($"ResumeAfterUpgrade: deleted {UpgradeMarkerPath}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"ResumeAfterUpgrade failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Write the device UUID to a machine-wide location in ProgramData
    /// after setup has completed.
    /// </summary>
    public static void MarkSetupComplete(string deviceUuid)
    {
        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            // Overwrites any earlier content; no check is made on the value passed in.
            File.WriteAllText(DeviceUuidMarkerPath, deviceUuid);
            AppLogger.Info($"MarkSetupComplete: wrote {DeviceUuidMarkerPath}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"MarkSetupComplete failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns whether a tamper marker is currently sitting in
    /// ProgramData.
    /// </summary>
    public static bool HasTamperMarker() => File.Exists(TamperMarkerPath);

    /// <summary>
    /// Clear the tamper marker. Caller responsibility — never clears
    /// unilaterally.
    /// </summary>
    public static void ClearTamperMarker()
    {
        try
        {
            if (File.Exists(TamperMarkerPath))
            {
                File.Delete(TamperMarkerPath);
                AppLogger.Debug($"Cleared tamper marker {TamperMarkerPath}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"ClearTamperMarker failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns whether an explicit-real-uninstall marker is in place.
    /// </summary>
    public static bool HasUninstallMarker() => File.Exists(UninstallMarkerPath);

    /// <summary>
    /// True when the upgrade marker is present and still fresh (under
    /// 60s old, the safety cap so a stuck marker doesn't suppress the
    /// watchdog forever).
    /// </summary>
    public static bool IsUpgradeInProgress()
    {
        try
        {
            if (!File.Exists(UpgradeMarkerPath))
                return false;

            // A negative age means the file time is in the future, for example after a clock
            // change; the check below rejects it.
            var age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(UpgradeMarkerPath)).TotalSeconds;
            // Example: a marker written 59.9s ago gives true, and one written 60s ago gives false.
            return age >= 0 && age < 60;
        }
        catch { return false; }
    }

    private static string InstallerTransactionMarkerPath
        => Path.Combine(BrandSettings.ProgramDataDirectory, "wQ7mT3pZk9Lx2vB8nR4cH6fJ1dS5gY0a");

    /// <summary>
    /// True when an installer transaction marker is present and was
    /// touched within the last 2h. Older markers are treated as stale
    /// and ignored.
    /// </summary>
    public static bool IsInstallerTransactionOpen()
    {
        try
        {
            if (!File.Exists(InstallerTransactionMarkerPath))
                return false;
            // Same freshness rule as the upgrade marker, but with a 2h window. A future timestamp
            // gives a negative age and is rejected.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(InstallerTransactionMarkerPath);
            return age >= TimeSpan.Zero && age < TimeSpan.FromHours(2);
        }
        catch { return false; }
    }

    // ===== Auto-launch (watchdog) enabled/disabled =====
    //
    // Auto-launch counts as enabled whenever the disable marker is
    // absent. Writing the marker turns it off, removing it turns it
    // back on. Lives in ProgramDataDirectory (machine-wide).

    /// <summary>
    /// True when auto-launch is enabled — false only when the disable
    /// marker is present. Cheap: a single <c>File.Exists</c> probe.
    /// </summary>
    public static bool IsAutoLaunchEnabled()
        => !File.Exists(AutoLaunchDisabledMarkerPath);

    /// <summary>
    /// Enable auto-launch (clear the disable marker). Idempotent — no
    /// marker leaves auto-launch enabled. Failures are logged and
    /// rethrown.
    /// </summary>
    public static void EnableAutoLaunch()
    {
        try
        {
            // The disable marker is the only state, so deleting it is the whole enable step.
            if (File.Exists(AutoLaunchDisabledMarkerPath))
            {
                File.Delete(AutoLaunchDisabledMarkerPath);
                AppLogger.Info($"EnableAutoLaunch: deleted {AutoLaunchDisabledMarkerPath}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"EnableAutoLaunch failed: {ex.Message}");
            // Rethrown, unlike the other marker writers, so callers learn whether the setting
            // changed.
            throw;
        }
    }

    /// <summary>
    /// Disable auto-launch (drop the disable marker). Failures are
    /// logged and rethrown.
    /// </summary>
    public static void DisableAutoLaunch()
    {
        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            // Only presence matters to IsAutoLaunchEnabled; the timestamp is informational.
            File.WriteAllText(AutoLaunchDisabledMarkerPath, DateTime.UtcNow.ToString("O"));
            AppLogger.Info($"DisableAutoLaunch: wrote {AutoLaunchDisabledMarkerPath}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"DisableAutoLaunch failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// First-run initializer: if this device has never been init'd
    /// before (no sentinel marker), set auto-launch to DISABLED and
    /// write the sentinel.
    ///
    /// Idempotent across launches: only runs once per device, gated
    /// by the sentinel marker. Fail-soft — write failures just log,
    /// the next launch will retry.
    /// </summary>
    public static void InitializeAutoLaunchDefault()
    {
        // Checked outside the try, so a failing Exists probe surfaces to the caller here.
        if (File.Exists(AutoLaunchInitializedMarkerPath))
            return;

        try
        {
            Directory.CreateDirectory(BrandSettings.ProgramDataDirectory);
            // Writing the sentinel after the disable step means a failed disable leaves no
            // sentinel, and the next launch tries again.
            if (!File.Exists(AutoLaunchDisabledMarkerPath))
                DisableAutoLaunch();
            // Once this file exists, this method never touches auto-launch again, even if a user
            // later re-enables it.
            File.WriteAllText(AutoLaunchInitializedMarkerPath, DateTime.UtcNow.ToString("O"));
            AppLogger.Info($"InitializeAutoLaunchDefault: applied " +
                "machine-wide default, wrote " +
                AutoLaunchInitializedMarkerPath);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"InitializeAutoLaunchDefault failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Remove the legacy per-user <c>HKCU\…\Run</c> auto-launch value.
    /// Idempotent — no-op when the value is absent.
    /// </summary>
    public static void RemoveLegacyAutoLaunchRunKey()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // A missing Run key or value is a no-op. Checking first avoids an info log on every
            // launch.
            if (run?.GetValue(BrandSettings.Name) is null)
                return;
            run.DeleteValue(BrandSettings.Name, throwOnMissingValue: false);
            AppLogger.Info("Removed legacy auto-launch Run value " +
                $"HKCU\\…\\Run\\{BrandSettings.Name}");
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                $"RemoveLegacyAutoLaunchRunKey failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Verify the keep-alive Windows Service is registered + running,
    /// starting it if needed. Never throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool EnsureKeepAliveServiceRunning()
    {
        try
        {
            using var controller = new ServiceController(BrandSettings.ServiceName);
            var status = controller.Status;
            // StartPending also counts as healthy, so a start already in progress is not started
            // again.
            if (status is ServiceControllerStatus.Running
                       or ServiceControllerStatus.StartPending)
            {
                AppLogger.Debug($"EnsureKeepAliveServiceRunning: already {status}");
                return true;
            }

            AppLogger.Info($"EnsureKeepAliveServiceRunning: starting (was {status})");
            controller.Start();
            // Throws a TimeoutException after 10s, which the general catch turns into false.
            controller.WaitForStatus(ServiceControllerStatus.Running,
                                     TimeSpan.FromSeconds(10));
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException ex)
        {
            // Service isn't registered. Treat as a non-fatal warning;
            // the app still works.
            AppLogger.Warning($"EnsureKeepAliveServiceRunning: service '{BrandSettings.ServiceName}' not registered ({ex.Message})");
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"EnsureKeepAliveServiceRunning failed: {ex.Message}");
            return false;
        }
    }
}
