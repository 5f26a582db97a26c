using Torderio.App.Authentication;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.Tamper;

public static partial class SharedSettingsFileWatcher
{
    /// <summary>Present beside shared.dat after a deliberate sign-out: the file is then meant to be gone.</summary>
    private static bool LoggedOutMarkerPresent =>
        File.Exists(Path.Combine(Path.GetDirectoryName(SharedSettingsManager.Path)!, "lo"));

    /// <summary>
    /// One pass after a foreign change: a deleted file is a tamper (unless signed out); a file DPAPI
    /// cannot unwrap is treated as missing without a tamper; a file that fails decoding or its
    /// integrity check is a tamper. A registered profile then writes the file again.
    /// </summary>
    private static async Task ClassifyAsync()
    {
        if (!SharedSettingsManager.Exists)
        {
            if (!LoggedOutMarkerPresent) await HandleMissingAsync().ConfigureAwait(false);
            return;
        }

        string payload;
        try
        {
            var wrapped = await File.ReadAllBytesAsync(SharedSettingsManager.Path).ConfigureAwait(false);
            payload = SharedSettingsManager.UnprotectPayload(wrapped);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SharedSettingsFileWatcher: shared.dat could not be unprotected — treating as missing ({ex.Message})");
            await SessionManager.Shared.RegenerateSharedSettingsIfRegisteredAsync("watcher: unreadable").ConfigureAwait(false);
            return;
        }

        try
        {
            SharedSettingsManager.Validate(SharedSettings.Decode(payload));
            AppLogger.Info("SharedSettingsFileWatcher: shared.dat still valid");
        }
        catch (SharedSettingsException ex)
        {
            AppLogger.Critical($"SharedSettingsFileWatcher: integrity failure ({ex.Kind}) — reporting tamper");
            SharedSettingsManager.ReportTamperFireAndForget(ex.Kind.ToString());
            await SessionManager.Shared.RegenerateSharedSettingsIfRegisteredAsync("watcher: " + ex.Kind).ConfigureAwait(false);
        }
    }
}
