using Microsoft.Win32;
using Torderio.App.Logging;
using Torderio.App.Utils;

namespace Torderio.App.Tamper;

/// <summary>
/// Hands the OS's clock-change notice to <see cref="TrustedTime"/>; a change that makes the clock
/// untrusted is reported as <see cref="TamperType.DateOrTimeChanged"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ClockChangeMonitor
{
    public static void Start()
    {
        try
        {
            SystemEvents.TimeChanged += (_, _) => _ = OnTimeChangedAsync();
            AppLogger.Info("ClockChangeMonitor: watching SystemEvents.TimeChanged");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"ClockChangeMonitor: failed to start ({ex.Message})");
        }
    }

    internal static async Task OnTimeChangedAsync()
    {
        AppLogger.Info("ClockChangeMonitor: SystemEvents.TimeChanged fired");
        // HandleClockChanged also answers true when the clock becomes trusted again.
        if (!TrustedTime.HandleClockChanged() || TrustedTime.IsClockTrusted) return;
        AppLogger.Critical("The user changed the time or date — clock drift detected");
        await TampTamp.ReportTamperAsync(new TamperType.DateOrTimeChanged()).ConfigureAwait(false);
    }
}
