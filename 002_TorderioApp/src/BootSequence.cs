using Torderio.App.DataSync;
using Torderio.App.KeepAlive;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Tamper;
using Torderio.App.Updater;
using Torderio.App.Utils;

namespace Torderio.App;

/// <summary>
/// What the app starts on launch, in order, after Program.Main has started the logger and loaded the
/// settings. Each step logs its own failures, so one that fails leaves the rest running; only a
/// database that cannot be built stops the boot.
/// </summary>
internal static class BootSequence
{
    public static async Task RunAsync()
    {
        AppDb.EnsureCreated();
        TrustedTime.Initialize();
        // The machine-wide checks below ask IsPrimary; give the election the same time its other
        // waiters do.
        PrimaryInstance.WaitForElection(TimeSpan.FromSeconds(6));
        AppLogger.Info($"Boot: primary instance = {PrimaryInstance.IsPrimary}");

        ServiceLauncher.InitializeAutoLaunchDefault();
        ServiceLauncher.RemoveLegacyAutoLaunchRunKey();
        ServiceLauncher.EnsureKeepAliveServiceRunning();
        ServiceLauncher.SpawnUserMonitor();

        await AbnormalStartDetector.OnBootAsync().ConfigureAwait(false);
        await RepeatedKillDetector.OnBootAsync().ConfigureAwait(false);

        await SharedSettingsManager.Shared.ImportAsync().ConfigureAwait(false);

        SharedSettingsFileWatcher.Start();
        ProgramFileWatcher.Start();
        UpdateExitMarkerWatcher.Start();
        UninstallMarkerWatcher.Start();
        ClockChangeMonitor.Start();

        AppUpdater.Shared.Initialize();
        if (!GlobalSettings.GetIsAutoUpdateCheckingDisabled())
        {
            _ = AppUpdater.Shared.CheckAsync(userRequested: false);
        }

        await EventLogClearedDetector.CheckAsync().ConfigureAwait(false);

        AppManager.Shared.Start();
    }
}
