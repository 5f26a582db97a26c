using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Tamper;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Periodic backstop for deleted program files. Every 5 minutes it checks
/// that the app's own exe, Backend\amplifyconfiguration.json and the
/// object-detection model exist, plus the service exe in an installed
/// tree. Any missing file is reported as tamper. A tamper marker left by
/// the service is forwarded the same way and then cleared.
/// </summary>
public sealed class MissingProgramFilesCheckSubscriber : LoopSubscriber
{
    // Basename of our own exe, falling back to App.exe.
    private static readonly string OwnExeFileName =
        Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? "")
            is { Length: > 0 } name
                ? name
                : "App.exe";

    public sealed override bool MachineScoped => true;

    public MissingProgramFilesCheckSubscriber()
        : base("MissingProgramFilesCheck", TimeSpan.FromMinutes(5), TimeSpan.Zero)
    { }

    public sealed override async Task Action(CancellationToken ct)
    {
        // Checked before the marker and the scan, so neither is reported while an upgrade is
        // flagged. A marker present then is left in place for a later tick.
        if (Torderio.App.KeepAlive.ServiceLauncher.IsUpgradeInProgress())
        {
            AppLogger.Info("MissingProgramFiles: upgrade in progress, skipping");
            return;
        }
        if (Torderio.App.KeepAlive.ServiceLauncher.HasTamperMarker())
        {
            AppLogger.Warning("MissingProgramFiles: service-side tamper marker present");
            // The service-side marker is always reported as the app's own exe missing, whatever is
            // actually on disk.
            await TampTamp.ReportTamperAsync(new TamperType.MissingProgramFiles(
                    new[] { OwnExeFileName }))
                .ConfigureAwait(false);
            // Cleared only after the report has been awaited. If reporting throws, the marker
            // survives and is forwarded again on the next tick.
            Torderio.App.KeepAlive.ServiceLauncher.ClearTamperMarker();
        }

        // Cancellation is honoured only after the marker has been handled, so a cancelled tick can
        // still report it.
        ct.ThrowIfCancellationRequested();

        var missing = ScanForMissingFiles();
        // An empty list means nothing is logged or reported for this tick.
        if (missing.Count == 0) return;

        AppLogger.Warning(
            $"MissingProgramFiles: {string.Join(", ", missing)}");
        await TampTamp.ReportTamperAsync(new TamperType.MissingProgramFiles(missing))
            .ConfigureAwait(false);
    }

    private static IReadOnlyList<string> ScanForMissingFiles()
    {
        var baseDir = AppContext.BaseDirectory;
        var isInstalled = BrandSettings.LooksLikeInstalledTree();

        // The second element is the label that gets reported, not the path. The model label is a
        // fixed string even though its path comes from ModelPath.
        var targets = new List<(string Path, string Name, bool ShouldExist)>
        {
            (Path.Combine(baseDir, OwnExeFileName), OwnExeFileName, true),
            (Path.Combine(baseDir, "Backend", "amplifyconfiguration.json"),
             "amplifyconfiguration.json", true),
            (Torderio.App.ObjectDetection.ScreenshotAnalyzer.ModelPath,
             "models/Yolo26n_21class_640.onnx.enc", true)
        };

        // The service exe is only expected beside the app in an installed tree.
        targets.Add((Path.Combine(baseDir, "Torderio.Service.exe"),
                     "Torderio.Service.exe", isInstalled));

        var missing = new List<string>();
        foreach (var (path, name, shouldExist) in targets)
        {
            // Entries flagged as not expected are never probed. Outside an installed tree this
            // drops the service exe.
            if (!shouldExist) continue;
            if (!File.Exists(path)) missing.Add(name);
        }
        return missing;
    }
}
