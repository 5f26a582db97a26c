using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Torderio.App.Authentication;
using Torderio.App.Brand;
using Torderio.App.E2EE;
using Torderio.App.KeepAlive;
using Torderio.App.Loop.Subscribers;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;
using Torderio.App.ObjectDetection;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.Diagnostics;

/// <summary>
/// A one-shot diagnostic PACKAGE for support cases: the app assembles one text document - a manifest
/// (app / OS / device identity + a coverage summary) and a structured body: Summary (live
/// state), Profiles (per-Windows-profile last status snapshots), Settings, Device facts, then
/// one application-log section per Windows profile (each a merge of that profile's session logs
/// oldest-first), plus the service / user-monitor / util / latest-install logs - every section
/// passed through <see cref="LogScrubber"/>. The report is size-budgeted: when the environment is
/// large the BODY is cut - but the manifest always rides along (marked
/// <c>truncated: true</c> with the pre-cut body size), the summary sections come first,
/// and every profile's application log contributes a newest-first window while the
/// service/util logs keep a modest tail each.
/// </summary>
public static class DeviceLogReport
{
    /// <summary>Header line that starts the manifest section (server-readable).</summary>
    public const string ManifestHeader = "=== manifest ===";
    // The budget holds manifest + body together; when the logs would push past it, the body is
    // cut and the manifest is kept, marked truncated with the pre-cut body size.
    /// <summary>Total byte budget for the whole report.</summary>
    public const long BudgetBytes = 24 * 1024 * 1024;
    /// <summary>Application-log window shared between all profiles.</summary>
    public const long AppLogBytes = 16 * 1024 * 1024;
    // Size-capped subsections: service/utility logs use small tails each.
    // bytes per service log
    const long ServiceLogBytes = 2 * 1024 * 1024;
    // bytes of user-monitor log
    const long UserMonitorLogBytes = 1 * 1024 * 1024;
    // bytes of util log
    const long UtilLogBytes = 256 * 1024;
    // bytes of installer log
    const long InstallLogBytes = 512 * 1024;

    const string TruncationNote =
        "\n=== truncated ===\n" +
        "The report exceeded the upload budget; the rest was cut here.\n";

    // Log lines lead with a local timestamp; used for each file's coverage "from" value.
    static readonly Regex LineStamp = new(@"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})\]",
        RegexOptions.Compiled);

    sealed class ProfileLogs
    {
        public required string Name { get; init; }        // stable folder name
        public required string Label { get; init; }       // profile-N, in report order
        public required bool Reporting { get; init; }
        public required string Directory { get; init; }
        public required IReadOnlyList<string> Files { get; init; }   // session logs, newest first
        public required long TotalBytes { get; init; }
        public long Allotment { get; set; }
        public string Title => Reporting ? Label + ", reporting profile" : Label;
    }

    // Win32 GetSystemMetrics - SM_CMONITORS (80) monitor count, SM_CXSCREEN/SM_CYSCREEN
    // (0/1) primary-monitor resolution, SM_CXVIRTUALSCREEN/SM_CYVIRTUALSCREEN (78/79) the
    // whole virtual desktop - every value in logical pixels.
    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    /// <summary>Assembles the report as UTF-8 bytes within <see cref="BudgetBytes"/>.</summary>
    public static async Task<byte[]> BuildAsync(string? requestId = null, CancellationToken ct = default)
    {
        // Both the manifest and the Summary section use this single instant, so their collection
        // times agree exactly.
        var now = DateTimeOffset.UtcNow;
        var reportId = Guid.NewGuid().ToString();

        // This app's own Windows profile first: refresh its last-status snapshot so the
        // Profiles section reports now.
        await ProfileStatus.WriteAsync().ConfigureAwait(false);

        // Profiles, allotments and labels are fixed once here. The manifest's profiles[] and
        // files[] and the body's sections all describe this same list.
        var profiles = Profiles();
        // The scrubber has to learn every profile folder name before any section text passes
        // through it, because the manifest and the body are both built after this call.
        LogScrubber.SetProfileNames(profiles.Select(p => p.Name));
        var manifest = Manifest(requestId, reportId, now, profiles);
        var body = await BuildBodyAsync(reportId, now, profiles, ct).ConfigureAwait(false);

        var manifestBytes = Encoding.UTF8.GetBytes(ManifestHeader + "\n" + manifest.ToJsonString() + "\n\n");
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        // The 24 MiB budget covers the manifest plus the body. When both fit, they are copied side
        // by side unchanged and no truncation fields are added.
        if (manifestBytes.Length + bodyBytes.Length <= BudgetBytes)
        {
            var all = new byte[manifestBytes.Length + bodyBytes.Length];
            Buffer.BlockCopy(manifestBytes, 0, all, 0, manifestBytes.Length);
            Buffer.BlockCopy(bodyBytes, 0, all, manifestBytes.Length, bodyBytes.Length);
            return all;
        }

        // Over budget: cut the body at the last newline before the limit (the cut line marks
        // it for the reader); the manifest block gains the truncation marker + pre-cut size.
        manifest["truncated"] = true;
        // This is the size of the full scrubbed body before the cut, so the reader can see how
        // much was dropped.
        manifest["bodyBytesBeforeCut"] = bodyBytes.Length;
        manifestBytes = Encoding.UTF8.GetBytes(ManifestHeader + "\n" + manifest.ToJsonString() + "\n\n");
        var noteBytes = Encoding.UTF8.GetBytes(TruncationNote);
        // The manifest is re-encoded first because the two added fields make it longer. The body's
        // share is whatever the new manifest and the note leave over. The cast to int holds
        // because the 24 MiB budget fits in an int, and the result is clamped at zero in case the
        // manifest alone used up the budget.
        int keep = (int)Math.Max(0, BudgetBytes - manifestBytes.Length - noteBytes.Length);
        keep = Math.Min(keep, bodyBytes.Length);
        while (keep > 0 && bodyBytes[keep - 1] != (byte)'\n') keep--;   // record-safe cut point
        var capped = new byte[manifestBytes.Length + keep + noteBytes.Length];
        Buffer.BlockCopy(manifestBytes, 0, capped, 0, manifestBytes.Length);
        Buffer.BlockCopy(bodyBytes, 0, capped, manifestBytes.Length, keep);
        Buffer.BlockCopy(noteBytes, 0, capped, manifestBytes.Length + keep, noteBytes.Length);
        return capped;
    }

    // Every Windows profile log directory the logger knows of, the reporting profile first,
    // then the most recently active ones; the shared application-log window is allotted
    // between them.
    static List<ProfileLogs> Profiles()
    {
        // The reporting profile is found by a case-insensitive path match, because Windows paths
        // are not case-sensitive.
        var reportingDir = AppLogger.LogDirectory;
        var found = new List<(string Name, string Dir, IReadOnlyList<string> Files, long TotalBytes, DateTime NewestWrite, bool Reporting)>();
        foreach (var (name, dir) in AppLogger.ProfileLogDirectories())
        {
            var files = AppLogger.LogFilesNewestFirst(dir);
            long total = 0;
            var newest = DateTime.MinValue;
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    total += fi.Length;
                    if (fi.LastWriteTimeUtc > newest)
                        newest = fi.LastWriteTimeUtc;
                }
                catch { }
            }

            found.Add((name, dir, files, total, newest, string.Equals(dir, reportingDir, StringComparison.OrdinalIgnoreCase)));
        }

        var ordered = found
            .OrderByDescending(p => p.Reporting)      // the reporting profile first
            .ThenByDescending(p => p.NewestWrite)     // then most-recently-active
            .ToList();

        var list = new List<ProfileLogs>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            list.Add(new ProfileLogs
            {
                Name = p.Name,
                Label = "profile-" + (i + 1),
                Reporting = p.Reporting,
                Directory = p.Dir,
                Files = p.Files,
                TotalBytes = p.TotalBytes,
            });
        }

        // The shared 16 MiB application-log window is split max-min, so a profile with small logs
        // keeps all of them and the busy profiles share what is left.
        var allotments = Allot(list.Select(p => p.TotalBytes).ToList(), AppLogBytes);
        for (int i = 0; i < list.Count; i++) list[i].Allotment = allotments[i];
        return list;
    }

    /// <summary>Deterministic max-min allotment; smaller totals never receive less than larger ones.</summary>
    internal static long[] Allot(IReadOnlyList<long> totals, long budget)
    {
        var allotment = new long[totals.Count];
        // A negative budget is treated as zero, so every allotment is 0. An empty list gives an
        // empty array.
        long remaining = Math.Max(0, budget);
        // The sort is stable, so equal totals keep their input order and the result is
        // deterministic.
        var smallestFirst = Enumerable.Range(0, totals.Count).OrderBy(i => totals[i]).ToList();
        for (int rank = 0; rank < smallestFirst.Count; rank++)
        {
            int i = smallestFirst[rank];
            // Profiles are visited smallest total first. Each gets the lesser of its own total
            // (negatives count as 0) and an equal split of what is left. For example, totals of 1,
            // 10 and 20 MiB with a 16 MiB budget give 1 (not the 5.33 split), then min(10, 15/2) =
            // 7.5, then min(20, 7.5) = 7.5. Whatever a small profile does not need flows on to the
            // larger ones.
            long share = Math.Min(Math.Max(0, totals[i]), remaining / (smallestFirst.Count - rank));
            allotment[i] = share;
            remaining -= share;
        }
        return allotment;
    }

    // ---- manifest --------------------------------------------------------

    static JsonObject Manifest(string? requestId, string reportId, DateTimeOffset now, IReadOnlyList<ProfileLogs> profiles)
    {
        var profileArr = new JsonArray();
        foreach (var p in profiles)
            profileArr.Add(new JsonObject
            {
                ["profile"] = p.Label,
                ["reporting"] = p.Reporting,
                ["files"] = p.Files.Count,
                ["bytes"] = p.TotalBytes,
                ["windowBytes"] = p.Allotment,
            });
        return new JsonObject
        {
            ["kind"] = "device-logs-manifest",
            ["product"] = BrandSettings.DisplayName,
            ["brand"] = BrandSettings.ShortName,
            ["appVersion"] = BrandSettings.Version,
            ["stage"] = BrandSettings.IsDevStage ? "Dev" : "Prod",
            ["arch"] = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            ["os"] = $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()})",
            ["deviceId"] = Safe(() => E2EEKeyStore.Shared.State.DeviceId ?? GlobalSettings.GetDeviceUUID()),
            ["requestId"] = requestId,
            ["reportId"] = reportId,
            ["collectedAt"] = now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["collectedAtMs"] = now.ToUnixTimeMilliseconds(),
            ["timeZone"] = TimeZoneInfo.Local.Id,
            ["budgetBytes"] = BudgetBytes,
            ["appLogWindowBytes"] = AppLogBytes,
            ["format"] = "manifest, then Summary (the reporting profile's live state) / Profiles (every Windows profile's last status snapshot) / " +
                "Settings / Device sections, then one 'Application log (profile-N)' section per Windows profile, each merged oldest first " +
                $"(the newest {AppLogBytes / 1024} KB shared between the profiles, see profiles[].windowBytes), " +
                "then service / user-monitor / util / installer log tails; every line through LogScrubber; log timestamps are the device's local time",
            ["profiles"] = profileArr,
            ["files"] = Files(profiles),
        };
    }

    static JsonArray Files(IReadOnlyList<ProfileLogs> profiles)
    {
        var arr = new JsonArray();
        foreach (var p in profiles)
        {
            long consumed = 0;   // the profile walks its app logs newest first
            foreach (var f in p.Files)
            {
                var obj = new JsonObject { ["profile"] = p.Label };
                try
                {
                    var fi = new FileInfo(f);
                    obj["name"] = fi.Name;
                    obj["bytes"] = fi.Length;
                    obj["from"] = FirstTimestamp(f);
                    obj["to"] = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // This state is worked out from file lengths in the same newest-first order
                    // MergedAppLog uses. For example, with a 5 MB allotment and files of 3, 4 and
                    // 2 MB, they come out as included, partial and omitted.
                    string state = consumed >= p.Allotment ? "omitted"
                        : consumed + fi.Length > p.Allotment ? "partial"
                        : "included";
                    // consumed keeps growing after the allotment is used up, so every older file
                    // reads as "omitted".
                    consumed += fi.Length;
                    obj["included"] = state;
                }
                catch (Exception e)
                {
                    obj["name"] = Path.GetFileName(f);
                    obj["error"] = e.GetType().Name;
                    obj["included"] = "omitted";
                }
                arr.Add(obj);
            }
        }
        return arr;
    }

    static string? FirstTimestamp(string path)
    {
        try
        {
            using var r = AppLogger.OpenLogFileShared(path);
            // Only the first 50 lines are checked. A file whose head has no stamped line gets a
            // null "from".
            for (int i = 0; i < 50; i++)          // the file's head
            {
                var line = r.ReadLine();
                if (line == null) break;
                var m = LineStamp.Match(line);
                if (m.Success) return m.Groups[1].Value;
            }
        }
        catch { }
        return null;
    }

    // ---- body ------------------------------------------------------------

    static async Task<string> BuildBodyAsync(string reportId, DateTimeOffset now, IReadOnlyList<ProfileLogs> profiles, CancellationToken ct)
    {
        // The builder starts at 2^20 characters so the log-heavy body needs fewer reallocations.
        var sb = new StringBuilder(1 << 20);
        Section(sb, "Summary", await SummaryAsync(reportId, now).ConfigureAwait(false));
        Section(sb, "Profiles", ProfilesSection(profiles));

        Section(sb, "Settings", SettingsSection());
        Section(sb, "Device", DeviceSection());

        foreach (var p in profiles)
        {
            // Cancellation is checked only between profile sections. The summary and the
            // machine-log tails always run to completion once started.
            ct.ThrowIfCancellationRequested();
            Section(sb, "Application log (" + p.Title + ")", MergedAppLog(p.Files, p.Allotment));
        }

        // The machine's own logs, shared by every profile - size-capped sections. The install
        // logs live in the 'update' directory: last-install.log plus at most the two most
        // recent install-*.log files.
        var programData = BrandSettings.ProgramDataDirectory;
        Section(sb, "Service log", Tails(programData, "monitor*.log", ServiceLogBytes));
        Section(sb, "User monitor log", Tails(programData, "user-monitor*.log", UserMonitorLogBytes));
        Section(sb, "Util log", Tails(programData, "util*.log", UtilLogBytes));
        var updateDir = Path.Combine(programData, "update");
        Section(sb, "Install logs",
            Tails(updateDir, "last-install.log", InstallLogBytes) +
            Tails(updateDir, "install-*.log", InstallLogBytes, maxFiles: 2));

        return sb.ToString();
    }

    static void Section(StringBuilder sb, string title, string content)
    {
        sb.Append("=== ").Append(title).Append(" ===\n");
        // Catch-all scrub for the non-log sections too.
        var body = LogScrubber.ScrubText(content);
        sb.Append(body);
        // Each section ends with a newline and then a blank line, so the next "=== title ==="
        // header always starts on its own line.
        if (!body.EndsWith('\n')) sb.Append('\n');
        sb.Append('\n');
    }

    // The Profiles section: a per-profile header plus that profile's last status snapshot.
    static string ProfilesSection(IReadOnlyList<ProfileLogs> profiles)
    {
        var sb = new StringBuilder();
        sb.Append("windowsProfiles: ").Append(profiles.Count).Append('\n');
        foreach (var p in profiles)
        {
            sb.Append("--- ").Append(p.Title).Append(" ---\n");
            sb.Append("logFiles: ").Append(p.Files.Count).Append(" (").Append(p.TotalBytes).Append(" bytes, ")
              .Append(p.Allotment).Append(" in this report)\n");
            // Every profile's snapshot is read from its log directory, and the reporting profile's
            // snapshot was refreshed at the start of the build.
            var status = ProfileStatus.Read(p.Directory);
            sb.Append(status);
            if (!status.EndsWith('\n')) sb.Append('\n');
        }
        return sb.ToString();
    }

    // The reporting process's live state. Failures of any single probe surface as that
    // line's error text, never as a failed report.
    static async Task<string> SummaryAsync(string reportId, DateTimeOffset now)
    {
        var sb = new StringBuilder();
        // Each value goes through the non-generic Safe overload, so a failing probe prints "error:
        // <type>", and a null prints "n/a".
        void Kv(string k, Func<object?> v) => sb.Append(k).Append(": ").Append(Safe(v) ?? "n/a").Append('\n');

        Kv("reportId", () => reportId);
        Kv("collectedAt (UTC)", () => now.ToString("u", CultureInfo.InvariantCulture));
        Kv("collectedAt (local)", () => now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        Kv("product", () => $"{BrandSettings.DisplayName} {BrandSettings.Version} ({(BrandSettings.IsDevStage ? "Dev" : "Prod")}, {(BrandSettings.LooksLikeInstalledTree() ? "installed" : "dev tree")})");
        Kv("deviceName", () => GlobalSettings.GetDeviceName());
        Kv("authState", () => SessionManager.Shared.State);
        Kv("appState", () => AppManager.Shared.State);
        Kv("primaryInstance", () => PrimaryInstance.IsPrimary);
        Kv("monitoringEnabled (takeSnapshots)", () => GlobalSettings.GetMonitoringEnabled());
        Kv("activeSubscription", () => GlobalSettings.HasActiveSubscription());
        Kv("deviceRemovedFromAccount", () => GlobalSettings.GetDeviceRemovedFromAccount());
        Kv("deviceIdle", () => IdleCheckSubscriber.IsDeviceIdle);
        Kv("trustedTime", () => $"trusted={TrustedTime.IsClockTrusted} now={TrustedTime.Now:u} wallClock={DateTime.UtcNow:u} skewMs={(long)(TrustedTime.Now - DateTime.UtcNow).TotalMilliseconds}");

        // The keystore state is read once, so every e2ee field below comes from the same snapshot.
        // If that read throws, the line shows "keystore unreadable".
        var s = Safe(() => E2EEKeyStore.Shared.State);
        var mgr = E2EEManager.Shared;
        Kv("e2ee", () => s == null ? "keystore unreadable" :
            $"enabled={mgr.IsEnabled} enrolled={s.Enrolled} revoked={s.Revoked} " +
            $"resetPending={s.ResetPending} resetRejected={s.ResetRejected} " +
            $"uploadsHeld={mgr.UploadsHeld} keystore=v{s.V} epoch={s.KeyEpoch ?? -1} head={s.TranslogHead?.Seq ?? -1} retained={s.TranslogEntries?.Count ?? -1} " +
            $"activeDevices={s.ActiveDeviceCount} lastRefresh={mgr.LastRefresh} " +
            $"lastFullRefreshUtc={s.LastFullRefreshUtc?.ToString("u") ?? "never"} " +
            $"resetAdoptedAt={s.ResetAdoptedAt?.ToString("u") ?? "none"} " +
            $"logRequestsDone={s.LogRequestsDone?.Count ?? 0} " +
            $"pendingLogUpload={(s.PendingLogUpload == null ? "none" : s.PendingLogUpload.RequestId + "@" + s.PendingLogUpload.Stage)}");
        Kv("deviceId (pinned)", () => s?.DeviceId);
        Kv("deviceUUID (settings)", () => GlobalSettings.GetDeviceUUID());
        // This call is awaited outside Kv because Kv only takes synchronous probes, and it is not
        // wrapped by Safe.
        var pending = await ProfileStatus.PendingRowsAsync().ConfigureAwait(false);
        Kv("pendingRows", () => pending);
        Kv("counters24h", () => $"images={MetricsCounter.GetImageCount()} highRiskImages={MetricsCounter.GetHighRiskImageCount()} events={MetricsCounter.GetEventCount()} tampers={MetricsCounter.GetTamperCount()}");
        Kv("keepAliveService", () => ServiceStatus());
        Kv("autoLaunch", () => ServiceLauncher.IsAutoLaunchEnabled());
        Kv("upgradeInProgress", () => ServiceLauncher.IsUpgradeInProgress());
        Kv("detector", () => $"{E2EEModelCatalog.Model.AssetName} provider={ScreenshotAnalyzer.Shared.ProviderLabel} modelPresent={File.Exists(ScreenshotAnalyzer.ModelPath)}");
        Kv("lastUpdateCheck", () =>
        {
            var ms = GlobalSettings.GetLastUpdateCheckTimeMs();
            return ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("u") : "never";
        });
        return sb.ToString();
    }

    // The service's status from the service control manager.
    static string ServiceStatus()
    {
        try
        {
            using var sc = new ServiceController(BrandSettings.ServiceName);
            return $"{BrandSettings.ServiceName} {sc.Status}";
        }
        catch (InvalidOperationException)
        {
            return BrandSettings.ServiceName + " not registered";
        }
    }

    static string SettingsSection()
    {
        var sb = new StringBuilder();
        void Kv(string k, Func<object?> v) => sb.Append(k).Append(": ").Append(Safe(v) ?? "n/a").Append('\n');

        Kv("takeSnapshots", () => GlobalSettings.GetMonitoringEnabled());
        Kv("blurImages", () => GlobalSettings.GetImageBlurIntensity());
        Kv("redactText", () => GlobalSettings.GetDoTextRedaction());
        Kv("imagesPerMonth", () => GlobalSettings.GetImagesPerMonth());
        Kv("rateScreenshots", () => GlobalSettings.GetDoRateScreenshots());
        Kv("blockTamper", () => GlobalSettings.GetBlockTamper());
        Kv("debug", () => GlobalSettings.GetDebug());
        Kv("autoUpdateCheckingDisabled", () => GlobalSettings.GetIsAutoUpdateCheckingDisabled());
        Kv("confidenceThreshold (retired)", () => GlobalSettings.GetConfidenceThreshold());
        Kv("riskClasses", () => RiskClasses.Describe(GlobalSettings.GetRiskClasses()));
        Kv("accountExpirationDate", () =>
        {
            var exp = GlobalSettings.GetAccountExpirationDate();
            return exp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(exp).ToString("u") : "none";
        });
        return sb.ToString();
    }

    static string DeviceSection()
    {
        var sb = new StringBuilder();
        void Kv(string k, Func<object?> v) => sb.Append(k).Append(": ").Append(Safe(v) ?? "n/a").Append('\n');

        Kv("os", () => $"{RuntimeInformation.OSDescription} build {Environment.OSVersion.Version.Build}");
        Kv("osArchitecture", () => RuntimeInformation.OSArchitecture);
        Kv("processArchitecture", () => RuntimeInformation.ProcessArchitecture);
        Kv("runtime", () => RuntimeInformation.FrameworkDescription);
        Kv("machineName", () => Environment.MachineName);
        Kv("processorCount", () => Environment.ProcessorCount);
        Kv("is64BitOS", () => Environment.Is64BitOperatingSystem);
        Kv("systemUptime", () => TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss"));
        // StartTime is in local time, so it is compared with DateTime.Now and not with UtcNow.
        Kv("processUptime", () => (DateTime.Now - Process.GetCurrentProcess().StartTime).ToString(@"d\.hh\:mm\:ss"));
        Kv("processWorkingSetMB", () => Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024));
        Kv("sessionId", () => Process.GetCurrentProcess().SessionId);
        Kv("installDirectory", () => AppContext.BaseDirectory);

        Kv("displays", () => Displays());
        Kv("freeDiskMB (LocalAppData drive)", () =>
        {
            var root = Path.GetPathRoot(BrandSettings.LocalAppDataDirectory);
            // A null root shows as "n/a", and a DriveInfo failure shows as its error text.
            return root == null ? null : (object)(new DriveInfo(root).AvailableFreeSpace / (1024 * 1024));
        });
        Kv("culture", () => CultureInfo.CurrentCulture.Name + " / ui " + CultureInfo.CurrentUICulture.Name);
        return sb.ToString();
    }

    // The monitors this process can see: count plus primary size and the virtual desktop,
    // in logical pixels. A failed call reads as the error text.
    static string Displays()
    {
        try
        {
            // The index values are the SM_ constants listed above GetSystemMetrics.
            return $"{GetSystemMetrics(80)} monitor(s); primary {GetSystemMetrics(0)}x{GetSystemMetrics(1)}; " +
                   $"virtual screen {GetSystemMetrics(78)}x{GetSystemMetrics(79)} (logical px)";
        }
        catch (Exception e)
        {
            return "unavailable (" + e.GetType().Name + ")";
        }
    }

    // ---- application logs: tail, merge across sessions ------------------

    // One profile's app logs under a byte budget: the files are walked newest first, each
    // contributing the LATEST chunk the remaining budget can hold, marked "(tail)" when that
    // chunk does not cover the whole file; the kept files are then written oldest first.
    static string MergedAppLog(IReadOnlyList<string> appFiles, long budget)
    {
        var used = new List<(string Name, string Content, bool Partial)>();
        long remaining = budget;
        foreach (var file in appFiles)
        {
            // Once the budget is spent, the older files are left out entirely. This matches the
            // "omitted" state in the manifest.
            if (remaining <= 0) break;
            try
            {
                var fi = new FileInfo(file);
                long take = Math.Min(fi.Length, remaining);
                var content = ReadTail(file, take, out bool partial);
                // The budget is reduced by the bytes requested, the file lengths the manifest
                // counts, not by the size of the text as decoded and trimmed.
                remaining -= take;
                used.Add((fi.Name, content, partial));
            }
            catch (Exception e)
            {
                // An unreadable file still appears, with a one-line reason, and it takes nothing
                // from the budget.
                used.Add((Path.GetFileName(file), $"(unreadable: {e.GetType().Name}: {e.Message})\n", false));
            }
        }

        // Files are collected newest first so the newest logs win the budget, then reversed so the
        // section reads in time order.
        used.Reverse();   // oldest of the kept files first
        var sb = new StringBuilder();
        foreach (var (name, content, p) in used)
        {
            sb.Append("--- ").Append(name).Append(p ? " (tail) ---\n" : " ---\n");
            sb.Append(content);
            if (!content.EndsWith('\n')) sb.Append('\n');
        }
        // This placeholder also covers a zero allotment, so every profile section has some text.
        return sb.Length == 0 ? "(no application log files)\n" : sb.ToString();
    }

    static string Tails(string dir, string pattern, long tailBytes, int maxFiles = 1)
    {
        try
        {
            // A missing directory or pattern produces a placeholder line, not an empty section.
            if (!Directory.Exists(dir)) return "(no " + dir + ")\n";
            var files = new DirectoryInfo(dir).GetFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc).Take(maxFiles).ToList();
            if (files.Count == 0) return $"(no {pattern} in {dir})\n";
            var sb = new StringBuilder();
            // The newest maxFiles files are kept, then written oldest first so the section reads
            // in time order.
            foreach (var f in files.AsEnumerable().Reverse())   // oldest of the kept files first
            {
                string content;
                bool partial;
                try { content = ReadTail(f.FullName, tailBytes, out partial); }
                catch (Exception e) { content = $"(unreadable: {e.GetType().Name}: {e.Message})\n"; partial = false; }
                sb.Append("--- ").Append(f.FullName).Append(partial ? " (tail) ---\n" : " ---\n");
                sb.Append(content);
                if (!content.EndsWith('\n')) sb.Append('\n');
            }
            return sb.ToString();
        }
        catch (Exception e) { return $"(unavailable: {e.GetType().Name}: {e.Message})\n"; }
    }

    // At most maxBytes from the end of the file, shared-mode read so a live appender is never
    // blocked; a partial cut is advanced to the next line start.
    static string ReadTail(string path, long maxBytes, out bool partial)
    {
        // ReadWrite together with Delete sharing lets the logger keep appending, rolling or
        // deleting the file while it is read here.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        partial = fs.Length > maxBytes;
        // The seek can land in the middle of a line or even inside a multi-byte character. That
        // partial first line is dropped below.
        if (partial) fs.Seek(fs.Length - maxBytes, SeekOrigin.Begin);
        // A BOM is only detected when reading starts at offset 0. A tail read begins mid-file and
        // decodes as UTF-8.
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var content = reader.ReadToEnd();
        if (partial)
        {
            var nl = content.IndexOf('\n');
            // If the tail holds no newline, nothing from this file is kept, and the file still
            // counts as partial.
            content = nl >= 0 ? content[(nl + 1)..] : "";
        }
        // CRLF and lone CR both become LF, which keeps the newline-based cut in BuildAsync valid.
        return content.Replace("\r\n", "\n").Replace('\r', '\n');   // normalized line endings
    }

    // ---- helpers ---------------------------------------------------------

    static T? Safe<T>(Func<T> f)
    {
        // This overload returns default (null for references) when the call fails, as used for the
        // deviceId and keystore state.
        try { return f(); } catch { return default; }
    }

    static string? Safe(Func<object?> f)
    {
        // This overload turns a failure into "error: <type>" text, so that single line shows the
        // problem.
        try { return f()?.ToString(); } catch (Exception e) { return "error: " + e.GetType().Name; }
    }
}
