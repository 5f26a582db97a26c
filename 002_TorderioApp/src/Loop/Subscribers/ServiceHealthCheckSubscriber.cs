using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Brand;
using Torderio.App.KeepAlive;
using Torderio.App.Logging;
using Torderio.App.Tamper;
using Torderio.App.Utils;
using Microsoft.Win32;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Periodic SCM status + ImagePath health check. Reports the service as
/// missing when SCM doesn't know it or it isn't running, and reports
/// config drift when its registered ImagePath no longer points at the
/// expected exe. Pure detection, every 5 minutes.
///
/// Reporting semantics — every fire is reported, not deduped.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceHealthCheckSubscriber : LoopSubscriber
{
    private const string ServicesRegistryRoot = @"SYSTEM\CurrentControlSet\Services";

    public sealed override bool MachineScoped => true;

    public ServiceHealthCheckSubscriber()
        : base("ServiceHealthCheck", TimeSpan.FromMinutes(5), TimeSpan.Zero)
    { }

    public sealed override async Task Action(CancellationToken ct)
    {
        // Skip in dev — the tree never gets staged, every check would
        // fire stale tamper forever.
        if (!BrandSettings.LooksLikeInstalledTree())
        {
            // Without an installed tree neither the status nor the ImagePath check runs.
            AppLogger.Debug("ServiceHealthCheck: dev tree, skipping");
            return;
        }

        if (ServiceLauncher.IsUpgradeInProgress())
        {
            AppLogger.Info("ServiceHealthCheck: upgrade in progress, skipping");
            return;
        }

        var serviceName = BrandSettings.ServiceName;

        // Status check.
        ServiceControllerStatus? status;
        try
        {
            using var sc = new ServiceController(serviceName);
            status = sc.Status;
        }
        catch (InvalidOperationException)
        {
            // Service is gone — SCM throws here for a service that isn't
            // registered rather than returning a status.
            AppLogger.Critical(
                $"ServiceHealthCheck: service '{serviceName}' not registered with SCM");
            // An unregistered service is reported as missing, and the drift check is skipped for
            // this tick.
            await TampTamp.ReportTamperAsync(new TamperType.MissingAutoLaunchService())
                .ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"ServiceHealthCheck: status query for '{serviceName}' threw: {ex.Message}");
            // Any other failure is only logged; no tamper is reported, so a transient SCM error
            // does not count as missing.
            return;
        }

        // StartPending counts as healthy so a service that is still starting is not flagged.
        // Stopped, Paused and the other pending states are reported on every tick.
        if (status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
        {
            AppLogger.Warning(
                $"ServiceHealthCheck: service '{serviceName}' status={status} (expected Running)");
            await TampTamp.ReportTamperAsync(new TamperType.MissingAutoLaunchService())
                .ConfigureAwait(false);
            // Don't return — the config of a stopped service is still
            // readable from the registry. Continue.
        }

        // A cancelled tick can still have reported a stopped service above.
        ct.ThrowIfCancellationRequested();

        // ImagePath drift.
        try
        {
            // Registry failures such as access denied land in the catch below and are logged, not
            // reported as tamper.
            var drift = DetectConfigDrift(serviceName);
            if (drift != null)
            {
                AppLogger.Critical($"ServiceHealthCheck: service config drifted: {drift}");
                await TampTamp.ReportTamperAsync(new TamperType.ServiceConfigChanged(drift))
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"ServiceHealthCheck: config check threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a human-readable description of the drift, or null when
    /// the registered ImagePath matches the expected service exe. Reads
    /// HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}.
    /// </summary>
    private static string? DetectConfigDrift(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"{ServicesRegistryRoot}\{serviceName}");
        if (key is null) return "service registry key missing";

        var imagePath = key.GetValue("ImagePath") as string;
        if (string.IsNullOrWhiteSpace(imagePath))
            return "ImagePath value missing";

        // ImagePath can be `"<exe>" <args>` or `<exe> <args>`; strip the
        // args for the expected-path comparison.
        var actualExe = ResolveExePathFromImagePath(imagePath);
        var expectedExe = BrandSettings.ServiceExePath;

        // Compared as plain strings, ignoring case only. An ImagePath that reaches the same exe
        // through a different spelling (environment variables, a prefix, relative form) still
        // counts as drift.
        if (!string.Equals(actualExe, expectedExe, StringComparison.OrdinalIgnoreCase))
            return $"ImagePath '{actualExe}' != expected '{expectedExe}'";

        return null;
    }

    /// <summary>
    /// Examples: "\"C:\\S\\svc.exe\" -k" gives C:\S\svc.exe, and "C:\S\svc.exe -k" gives
    /// C:\S\svc.exe. An unquoted path containing a space is cut at the first space, so "C:\Program
    /// Files\svc.exe" gives C:\Program.
    /// </summary>
    private static string ResolveExePathFromImagePath(string imagePath)
    {
        var trimmed = imagePath.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // An unclosed quote or an empty "" pair returns the whole trimmed string, quotes
            // included.
            if (end > 1) return trimmed.Substring(1, end - 1);
            return trimmed;
        }
        var sp = trimmed.IndexOf(' ');
        return sp > 0 ? trimmed[..sp] : trimmed;
    }
}
