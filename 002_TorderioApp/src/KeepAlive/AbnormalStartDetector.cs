using System.Runtime.Versioning;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Tamper;

namespace Torderio.App.KeepAlive;

/// <summary>
/// Boot-time sanity check: if the running process was NOT
/// launched by the keep-alive service but auto-launch is enabled,
/// the app was started outside the keep-alive service and a
/// <c>startedAbnormally</c> tamper is recorded. Conservative: only
/// fires from an installed tree, with auto-launch enabled and no
/// upgrade in progress.
///
/// <para>The detector runs once at boot.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class AbnormalStartDetector
{
    /// <summary>
    /// True when this run was launched by the keep-alive service.
    /// </summary>
    public static bool WasServiceLaunched { get; set; }

    /// <summary>
    /// Every path ends in a log entry or a tamper report; exceptions are logged and never reach the
    /// boot sequence.
    /// </summary>
    public static async Task OnBootAsync()
    {
        try
        {
            // Checked first so a normal service-launched boot touches no files.
            if (WasServiceLaunched)
            {
                // Service-launched run — not abnormal.
                return;
            }

            // Source-tree / dev runs are never service-launched and the
            // user is the one starting them — flagging a tamper for that
            // is pure noise.
            if (!BrandSettings.LooksLikeInstalledTree())
            {
                AppLogger.Debug("AbnormalStartDetector: dev tree, skipping");
                return;
            }

            // If auto-launch isn't enabled there's no expectation of a
            // service-launched start — no tamper to report.
            if (!ServiceLauncher.IsAutoLaunchEnabled())
            {
                AppLogger.Debug("AbnormalStartDetector: auto-launch disabled, skipping");
                return;
            }

            // Upgrade in progress — the app is restarted outside the
            // service during an upgrade; that is not a tamper.
            if (ServiceLauncher.IsUpgradeInProgress())
            {
                AppLogger.Info("AbnormalStartDetector: upgrade in progress, skipping");
                return;
            }

            // Reached only when the run is from an installed tree, not service-launched,
            // auto-launch is enabled and no upgrade marker is fresh.
            AppLogger.Warning("Abnormal start: app launched outside the keep-alive service while auto-launch is enabled");
            await TampTamp.ReportTamperAsync(new TamperType.StartedAbnormally()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"AbnormalStartDetector.OnBootAsync threw: {ex.Message}");
        }
    }
}
