using System.Diagnostics;
using Microsoft.Win32;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Tamper;

/// <summary>
/// REGISTRY TAMPER DETECTOR.
///
/// Reads <c>HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers</c>
/// (and the HKCU mirror) for Compatibility-Assistant shims that target our own
/// EXE with the literal <c>RUNASADMIN</c> token. Setting that shim is the
/// standard low-effort way for a local admin to make the OS elevate
/// <b>us</b> at launch.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RegistryTamperDetector
{
    /// <summary>
    /// Per-(hive, exe-path) dedup: once we report a shim value we don't
    /// report the same value again. No wall-clock window needed.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Entries live only in memory. A new process reports a shim that is still present once more,
    /// even if an earlier process already did.
    /// </summary>
    private static readonly Dictionary<string, string> _lastFiredShims
        = new(StringComparer.OrdinalIgnoreCase);

    private const string LayersSubkeyPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// The shim token whose presence we treat as a spoof. <c>RUNASADMIN</c>
    /// is the Compatibility-Assistant flag that forces an elevation prompt
    /// at process-start.
    /// </summary>
    private const string RunAsAdminToken = "RUNASADMIN";

    /// <summary>
    /// Walks both hives, looks for values whose name matches one of the
    /// known-good Torderio EXE paths AND whose data contains the
    /// <c>RUNASADMIN</c> shim token, and reports
    /// <see cref="TamperType.RegistryTamper"/>. Best-effort: any failure
    /// (missing hive, permission denied, transient I/O) is warned, never
    /// thrown.
    /// </summary>
    public static async Task CheckAsync()
    {
        try
        {
            // The paths are rebuilt on every check, so a change to the install layout is picked up
            // without a restart.
            var watched = BuildWatchedPaths();
            if (watched.Count == 0)
            {
                AppLogger.Debug("RegistryTamperDetector: no watched paths resolved");
                return;
            }

            var hits = new List<Hit>();
            // Each hive is scanned on its own and catches its own errors. A denied HKLM read
            // doesn't stop the HKCU scan.
            ScanHive(Registry.LocalMachine, "HKLM", watched, hits);
            ScanHive(Registry.CurrentUser,  "HKCU", watched, hits);

            if (hits.Count == 0) return;

            foreach (var hit in hits)
            {
                // ShouldFire records the value before the report is sent. A failed report is not
                // retried until the shim value changes.
                if (!ShouldFire(hit)) continue;
                AppLogger.Critical(
                    $"RegistryTamperDetector: RUNASADMIN shim on '{hit.ExePath}' " +
                    $"under {hit.Hive}\\Layers (value='{hit.Shims}') — reporting tamper");
                try
                {
                    await TampTamp.ReportTamperAsync(
                        new TamperType.RegistryTamper(hit.ReportPath)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLogger.Error(
                        "RegistryTamperDetector: tamper report for '" + hit.ReportPath + "' threw: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("RegistryTamperDetector: scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads one hive's <c>Layers</c> subkey, returning every value whose
    /// name matches a watched path AND whose data carries the RUNASADMIN
    /// shim. Permission-denied hives are warned and skipped.
    /// </summary>
    private static void ScanHive(RegistryKey root, string hiveName,
                                 HashSet<string> watched, List<Hit> hits)
    {
        try
        {
            using var layers = root.OpenSubKey(LayersSubkeyPath);
            if (layers is null) return;
            foreach (var valueName in layers.GetValueNames())
            {
                // Layers value names are full EXE paths. They are matched against the watched set
                // without case sensitivity.
                if (!watched.Contains(valueName)) continue;
                // REG_SZ is the only form Compatibility Assistant uses.
                if (layers.GetValue(valueName) is not string data) continue;
                if (!ContainsToken(data, RunAsAdminToken)) continue;

                // Example: an HKCU hit gives "HKCU\SOFTWARE\Microsoft\Windows
                // NT\CurrentVersion\AppCompatFlags\Layers\<exe path>".
                var reportPath = $"{hiveName}\\{LayersSubkeyPath}\\{valueName}";
                hits.Add(new Hit(hiveName, valueName, data, reportPath));
            }
        }
        catch (System.Security.SecurityException ex)
        {
            AppLogger.Warning(
                $"RegistryTamperDetector: {hiveName} read denied: {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                $"RegistryTamperDetector: {hiveName} scan failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Per-(hive, exe-path) dedup gate.
    ///
    /// The dictionary maps the dedup key (<c>hive|path</c>) to the last shim
    /// value we alerted on. The first time a value appears with RUNASADMIN
    /// we return <c>true</c>; subsequent checks see the same string in the
    /// dictionary and return <c>false</c> until the shim value changes,
    /// which we treat as a fresh tamper.
    /// </summary>
    private static bool ShouldFire(Hit hit)
    {
        // The hive is part of the key, so the same EXE shimmed in both HKLM and HKCU fires twice.
        var key = hit.Hive + "|" + hit.ExePath;
        lock (_gate)
        {
            // The comparison is ordinal and case-sensitive. Changing only the case or order of the
            // tokens counts as a new value and fires again.
            if (_lastFiredShims.TryGetValue(key, out var last)
                && string.Equals(last, hit.Shims, StringComparison.Ordinal))
                return false;
            _lastFiredShims[key] = hit.Shims;
            return true;
        }
    }

    /// <summary>
    /// Tokenises <paramref name="haystack"/> by spaces and looks for an
    /// exact <paramref name="token"/> match (case-insensitive). Real
    /// Windows shim values are space-separated tokens — a substring match
    /// would mis-flag a longer word containing the same string.
    /// </summary>
    private static bool ContainsToken(string haystack, string token)
    {
        // Example: "~ RUNASADMIN HIGHDPIAWARE" splits into three tokens and matches. "RUNASADMINX"
        // doesn't match.
        foreach (var t in haystack.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(t, token, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the set of EXE paths whose Compatibility-Assistant writes
    /// would indicate a tamper attempt. Resolved live on every check.
    /// </summary>
    private static HashSet<string> BuildWatchedPaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ownExe = SafeOwnExePath();
        if (!string.IsNullOrEmpty(ownExe)) set.Add(ownExe);
        // The sibling EXEs are watched only when running from an installed tree. A dev run checks
        // its own EXE alone.
        if (BrandSettings.LooksLikeInstalledTree())
        {
            // Service + user-monitor sibling both live in the install
            // directory; either could be the target of a shim.
            set.Add(BrandSettings.ServiceExePath);
            set.Add(Path.Combine(
                BrandSettings.InstallDirectory, "Torderio.UserMonitor.exe"));
        }
        return set;
    }

    private static string? SafeOwnExePath()
    {
        // MainModule can throw, for example on access denial. When it does, the own path is just
        // left out of the set.
        try { return Process.GetCurrentProcess().MainModule?.FileName; }
        catch (Exception ex)
        {
            AppLogger.Warning(
                "RegistryTamperDetector: own EXE path resolution failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Test seam — resets the per-value dedup so a test can drive
    /// <see cref="ShouldFire"/> back through the fire path.
    /// </summary>
    internal static void ResetForTesting()
    {
        // Takes the same lock as ShouldFire so a reset can't interleave with a dedup decision.
        lock (_gate)
        {
            _lastFiredShims.Clear();
        }
    }

    private readonly record struct Hit(
        string Hive,
        string ExePath,
        string Shims,
        string ReportPath);
}
