using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Utils;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace Torderio.App.Updater;

/// <summary>
/// The GUI side of auto-updates: drive NetSparkle against the feed, signature-check the download, and
/// stage it for the keep-alive service. <b>No UI, no relaunch</b>: the service performs the install.
///
/// NetSparkle only picks the release, downloads it, verifies the signature and raises
/// <c>DownloadFinished</c>; it is never allowed to run an installer, relaunch, or kill processes.
/// </summary>
public sealed class AppUpdater : IDisposable
{
    /// <summary>App singleton for the feature.</summary>
    public static AppUpdater Shared { get; } = new();

    /// <summary>Raised for every reported status, including failures — the tray pipes failures into a
    /// speech-bubble.</summary>
    public event Action<UpdateStatusMessage>? StatusChanged;

    /// <summary>The most recently reported status (the tray tooltip shows it).</summary>
    public UpdateStatusMessage? LastStatus { get; private set; }

    private SparkleUpdater? _sparkle;
    // At most one check at a time: NetSparkle's SparkleUpdater isn't reentrant.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TaskCompletionSource<DownloadOutcome>? _download;

    private string? _startupNotice;
    private bool _disposed;

    private AppUpdater() { }

    /// <summary>
    /// Wire up NetSparkle against the feed, in <c>DownloadAndInstall</c> mode with downloads placed in
    /// the handoff directory.
    /// </summary>
    public void Initialize()
    {
        // Initialize is idempotent: once a SparkleUpdater exists, later calls do nothing, so the
        // handlers below are attached only once.
        if (_sparkle is not null)
        {
            return;
        }
        // Runs before anything that can throw, so a result left by the service is still reported
        // when NetSparkle setup fails.
        ConsumeInstallResult();
        try
        {
            Directory.CreateDirectory(BrandSettings.LocalAppDataDirectory);
            var feedUrl = UpdateFeed.AppcastUrl;
            var checker = new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, UpdateFeed.Ed25519PublicKey,
                "NetSparkle_Ed25519.pub", true, 26214400);
            var sparkle = new SparkleUpdater(feedUrl, checker)
            {
                UserInteractionMode = UserInteractionMode.DownloadAndInstall,
                // The service relaunches us after the swap.
                RelaunchAfterUpdate = false,
                // Never kill our own process.
                ShouldKillParentProcessWhenStartingInstaller = false,
                CheckServerFileName = false,
                TmpDownloadFilePath = UpdateHandoff.DownloadDirectory,
                LogWriter = new AppLoggerBridge(),
            };
            // NetSparkle's config file rides along under our directory; pass an absolute path so it
            // stays there.
            sparkle.Configuration = new JSONConfiguration(new BrandAssemblyAccessor(), UpdateHandoff.NetSparkleStatePath);

            sparkle.UpdateDetected += (_, e) =>
            {
                // Prohibiting the update stops NetSparkle's own UI and install flow; CheckAsync
                // drives the download itself with InitAndBeginDownload.
                e.NextAction = NextUpdateAction.ProhibitUpdate;
            };
            sparkle.DownloadStarted += (item, path) =>
            {
                AppLogger.Info($"AppUpdater: download started v{item.Version} → {path}");
            };
            // The handlers resolve whichever download CheckAsync is awaiting; with no download in
            // flight _download is null and the event is dropped. TrySetResult keeps only the first
            // outcome, so a later event or the timeout cannot overwrite it.
            sparkle.DownloadFinished += (_, path) => _download?.TrySetResult(new DownloadOutcome(path, null));
            sparkle.DownloadHadError += OnDownloadError;
            sparkle.DownloadCanceled += (_, _) => _download?.TrySetResult(new DownloadOutcome(null, "download cancelled"));
            sparkle.DownloadedFileIsCorrupt += (_, _) => _download?.TrySetResult(new DownloadOutcome(null, "downloaded file failed signature verification"));
            sparkle.DownloadedFileThrewWhileCheckingSignature += (_, _) => _download?.TrySetResult(new DownloadOutcome(null, "signature verification threw"));

            _sparkle = sparkle;
            AppLogger.Info($"AppUpdater: initialized (feed={feedUrl}, installed={BrandSettings.VersionDisplay})");
        }
        catch (Exception ex)
        {
            // A failed setup leaves _sparkle null, and CheckAsync retries Initialize on every
            // call.
            AppLogger.Error($"AppUpdater: initialization failed — updates disabled this session: {ex}");
        }
    }

    /// <summary>Returns the notice left by a service install (if any) and clears it.</summary>
    public string? TakeStartupNotice()
    {
        var notice = _startupNotice;
        _startupNotice = null;
        return notice;
    }

    /// <summary>
    /// One update check. Background checks (<c>userRequested == false</c>) stay quiet about a check
    /// already running and don't retry a release that failed to install in the last 24 hours.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckAsync(bool userRequested, CancellationToken ct = default)
    {
        if (_sparkle is null)
        {
            Initialize();
        }
        if (_sparkle is null)
        {
            Report("Update checking is unavailable in this session.", isError: true);
            return UpdateCheckOutcome.CouldNotDetermine;
        }
        var sparkle = _sparkle;

        // A zero timeout makes a second caller return Busy at once instead of queueing behind a
        // download that can last 30 minutes.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            if (userRequested)
            {
                Report("An update check is already in progress.", isError: false);
            }
            return UpdateCheckOutcome.Busy;
        }
        try
        {
            // Re-read on every check so a dev-stage override change applies without a restart.
            sparkle.AppCastUrl = UpdateFeed.AppcastUrl;
            AppLogger.Info($"AppUpdater: checking (userRequested={userRequested}, installed={BrandSettings.VersionDisplay}, feed={sparkle.AppCastUrl})");
            if (userRequested)
            {
                Report("Checking for updates...", isError: false);
            }

            // The check time is recorded before the request, so a check that throws or comes back
            // inconclusive still counts as an attempt.
            UpdateHandoff.WriteLastCheckMs(Timestamper.GetTimestamp());
            UpdateInfo info;
            try
            {
                info = await sparkle.CheckForUpdatesQuietly(true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"AppUpdater: check threw: {ex}");
                Report("Couldn't check for updates. Please try again later.", isError: true);
                return UpdateCheckOutcome.CouldNotDetermine;
            }

            // A skipped release is treated as up to date rather than as an error.
            if (info.Status is NetSparkleUpdater.Enums.UpdateStatus.UpdateNotAvailable
                or NetSparkleUpdater.Enums.UpdateStatus.UserSkipped)
            {
                // Already current, or this release was skipped.
                AppLogger.Info("AppUpdater: up to date");
                Report($"{BrandSettings.DisplayName} {BrandSettings.VersionDisplay} is up to date.", isError: false);
                return UpdateCheckOutcome.UpToDate;
            }
            // Any other status, or an available status with an empty list, means the feed could
            // not be read or verified.
            if (info.Status != NetSparkleUpdater.Enums.UpdateStatus.UpdateAvailable
                || info.Updates is not { Count: > 0 })
            {
                AppLogger.Warning($"AppUpdater: check inconclusive (status={info.Status})");
                Report("Couldn't check for updates (feed unavailable or its signature didn't verify).", isError: true);
                return UpdateCheckOutcome.CouldNotDetermine;
            }

            // Pick the highest release offered.
            var item = info.Updates.OrderByDescending(u => ParseVersion(u.Version)).First();
            // OrderByDescending uses ParseVersion, so an unparseable version sorts as 0.0.0 and
            // loses to any valid one. A null version still shows as "?" in messages.
            var version = item.Version ?? "?";

            AppLogger.Info($"AppUpdater: update available v{version} ← {item.DownloadLink}");

            // Skips a second download when the service has not yet consumed the request for this
            // exact version.
            if (UpdateHandoff.IsRequestPending(version))
            {
                // Already downloaded and verified; only the service's swap is outstanding.
                Report($"Update {version} is already downloaded and waiting to install.", isError: false);
                return UpdateCheckOutcome.AlreadyStaged;
            }
            // Only background checks honour the 24-hour back-off; a user request always retries.
            // The result must match the version ordinally, and an unparseable timestamp disables
            // the back-off. For example, a failure 3 h ago blocks the retry, and one 25 h ago does
            // not.
            if (!userRequested)
            {
                var last = UpdateHandoff.ReadResult();
                if (last is not null && !last.Ok
                    && string.Equals(last.Version, version, StringComparison.Ordinal)
                    && DateTime.TryParse(last.CompletedAtUtc, null, DateTimeStyles.RoundtripKind, out var failedAt)
                    && DateTime.UtcNow - failedAt < TimeSpan.FromHours(24))
                {
                    AppLogger.Warning($"AppUpdater: v{version} failed to install at {last.CompletedAtUtc} ({last.Message}); not retrying yet");
                    Report($"Update {version} couldn't be installed earlier ({last.Message}). " +
                           "It will be retried later.", isError: true);
                    return UpdateCheckOutcome.RecentlyFailed;
                }
            }
            // The signature is also handed to Stage, so a release without one is refused before
            // anything is downloaded.
            if (string.IsNullOrWhiteSpace(item.DownloadSignature))
            {
                AppLogger.Error($"AppUpdater: v{version} has no download signature — refusing");
                Report($"Update {version} is not signed and was refused.", isError: true);
                return UpdateCheckOutcome.DownloadFailed;
            }

            Report($"Downloading update {version}...", isError: false);
            // RunContinuationsAsynchronously keeps the rest of CheckAsync from running inline on
            // NetSparkle's event thread when a handler completes the task.
            var tcs = new TaskCompletionSource<DownloadOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            _download = tcs;
            DownloadOutcome outcome;
            try
            {
                await sparkle.InitAndBeginDownload(item).ConfigureAwait(false);
                // The wait ends on whichever comes first: the 30-minute timeout or the caller's
                // token. Either one resolves the task with a failure outcome.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromMinutes(30));
                using var reg = timeout.Token.Register(() =>
                    tcs.TrySetResult(new DownloadOutcome(null, "download timed out or was cancelled")));
                outcome = await tcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                outcome = new DownloadOutcome(null, ex.Message);
            }
            finally
            {
                // Cleared so that late events from this download cannot complete a later check's
                // task.
                _download = null;
            }

            if (outcome.Path is null || !File.Exists(outcome.Path))
            {
                AppLogger.Warning($"AppUpdater: download of v{version} failed: {outcome.Error}");
                Report($"Couldn't download update {version}: {outcome.Error}", isError: true);
                return UpdateCheckOutcome.DownloadFailed;
            }

            try
            {
                // Stage = hand the verified file to the service.
                UpdateHandoff.Stage(outcome.Path, version, item.DownloadSignature);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"AppUpdater: staging v{version} failed: {ex}");
                Report($"Couldn't stage update {version}: {ex.Message}", isError: true);
                return UpdateCheckOutcome.DownloadFailed;
            }
            finally
            {
                // The temporary download is deleted whether staging succeeds or fails. Stage must
                // therefore copy or move the file before this point.
                try { File.Delete(outcome.Path); } catch { /* a stale one is rewritten next time */ }
            }

            Report($"Update {version} downloaded. It will install automatically in the background.", isError: false);
            // Fire-and-forget: the watcher only logs, so the check returns without waiting for the
            // service.
            _ = Task.Run(() => WatchHandoffAsync(version));
            return UpdateCheckOutcome.Staged;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Watches for the service consuming a staged request. Bounded (~10 min of checks at a 15 s
    /// interval) so a dead service can't wedge this task.
    /// </summary>
    private static async Task WatchHandoffAsync(string version)
    {
        // 40 polls × 15 s = 10 minutes, which matches the timeout in the warning below.
        for (var i = 0; i < 40; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            if (!UpdateHandoff.IsRequestPending(version))
            {
                AppLogger.Info($"AppUpdater: service picked up update v{version}");
                return;
            }
        }
        AppLogger.Warning($"AppUpdater: update v{version} still waiting after 10 min — keep-alive service not consuming requests");
    }

    /// <summary>
    /// Report an install the service finished while we were away: log it and stash a notice for the
    /// tray. A successful result is cleared.
    /// </summary>
    private void ConsumeInstallResult()
    {
        var result = UpdateHandoff.ReadResult();
        if (result is null)
        {
            return;
        }
        var version = BrandSettings.VersionDisplay;
        // Only a success is deleted. A failure stays on disk so CheckAsync can read it for the
        // 24-hour retry back-off.
        if (result.Ok)
        {
            AppLogger.Info($"AppUpdater: service installed v{result.Version} at {result.CompletedAtUtc} ({result.Message}); now running {version}");
            _startupNotice = $"{BrandSettings.DisplayName} was updated to {result.Version}.";
            UpdateHandoff.DeleteResult();
        }
        else
        {
            AppLogger.Warning($"AppUpdater: service could not install v{result.Version} at {result.CompletedAtUtc}: " +
                              $"exit={result.ExitCode} {result.Message}");
            _startupNotice = $"An update to {result.Version} couldn't be installed ({result.Message}).";
        }
    }

    private void Report(string message, bool isError)
    {
        var status = new UpdateStatusMessage(message, isError);
        LastStatus = status;
        if (isError) AppLogger.Warning("AppUpdater: " + message);
        else         AppLogger.Info("AppUpdater: " + message);
        // A throwing subscriber is logged and swallowed, so it cannot abort the update check that
        // raised the status.
        try
        {
            StatusChanged?.Invoke(status);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"AppUpdater: StatusChanged handler threw: {ex.Message}");
        }
    }

    private static Version ParseVersion(string? text) => Version.TryParse(text, out var v) ? v : new Version(0, 0, 0);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _sparkle?.Dispose(); } catch { /* process is going down */ }
        _sparkle = null;
    }

    private void OnDownloadError(AppCastItem item, string? path, Exception? ex)
    {
        _download?.TrySetResult(new DownloadOutcome(null, ex?.Message ?? "download error"));
    }

    private sealed record DownloadOutcome(string? Path, string? Error);

    /// <summary>Assembly metadata for NetSparkle's JSON config file.</summary>
    private sealed class BrandAssemblyAccessor : IAssemblyAccessor
    {
        public string? AssemblyTitle => BrandSettings.DisplayName;
        public string? AssemblyVersion => BrandSettings.VersionDisplay;
        public string? AssemblyDescription => BrandSettings.DisplayName + " for Windows";
        public string? AssemblyProduct => BrandSettings.DisplayName;
        public string? AssemblyCopyright => "Copyright (c) Torderio. All rights reserved.";
        public string? AssemblyCompany => "Torderio";
    }

    /// <summary>NetSparkle's ILogger → AppLogger (its messages are {0}-style format strings).</summary>
    private sealed class AppLoggerBridge : ILogger
    {
        public void PrintMessage(string message, params object[] arguments)
        {
            string formatted;
            try
            {
                // With no arguments the message is used as is, so braces in it are not parsed as
                // format items. A malformed format falls back to the raw text.
                formatted = arguments is { Length: > 0 } ? string.Format(message, arguments) : message;
            }
            catch (FormatException)
            {
                formatted = message;
            }
            AppLogger.Debug("NetSparkle: " + formatted);
        }
    }
}
