using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Torderio.App.Updater;
using Torderio.Service.Brand;

namespace Torderio.Service.Update;

/// <summary>
/// Installs what the app staged through <see cref="UpdateHandoff"/>: takes the request from
/// <c>%ProgramData%\Torderio\update</c>, copies the installer where only SYSTEM writes, checks its size
/// and SHA-256 against the request, its Authenticode signature and its platform, asks the app to exit,
/// runs msiexec and leaves an <see cref="UpdateHandoff.UpdateResult"/> for the app.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdateApplier
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    /// <summary>LauncherService treats an upgrade marker older than a minute as stale.</summary>
    private static readonly TimeSpan MarkerRefreshInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AppExitWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    private CancellationTokenSource? _cts;
    private Task? _task;

    private static string UpdateDirectory => Path.Combine(ServiceBrand.ProgramDataDirectory, UpdateHandoff.UpdateDirectoryName);

    private static string RequestPath => Path.Combine(UpdateDirectory, UpdateHandoff.RequestFileName);

    /// <summary>The request whose msiexec runs; it outlives a service process the MSI stops mid-install.</summary>
    private static string InstallingPath => Path.Combine(UpdateDirectory, "installing.json");

    /// <summary>The service's temp folder: for LocalSystem, <c>%SystemRoot%\SystemTemp</c> (GetTempPath2), which users cannot write.</summary>
    private static string PrivateDirectory => Path.Combine(Path.GetTempPath(), "TorderioUpdate");

    /// <summary>Starts watching for requests in the background; returns at once.</summary>
    public void Start()
    {
        if (_task is { IsCompleted: false })
        {
            return;
        }
        var cts = new CancellationTokenSource();
        _cts = cts;
        _task = Task.Run(() => RunAsync(cts.Token));
    }

    /// <summary>Cancels the watch and waits a bounded time; a running msiexec is left to finish.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        try { _task?.Wait(StopWait); }
        catch (Exception ex) { ServiceLogger.Warning("UpdateApplier: stop wait threw: " + ex.Message); }
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        // No install runs in a fresh service process: markers left by one the last process started
        // (the MSI replaces this service while installing) are retired, and its result is the
        // version now running.
        if (UpdateHandoff.ReadJson<UpdateHandoff.UpdateRequest>(InstallingPath) is { } interrupted)
        {
            var running = typeof(UpdateApplier).Assembly.GetName().Version!.ToString(3);
            WriteResult(interrupted.Version, interrupted.Version == running, -1, $"the service restarted during the install; now running v{running}");
        }
        ClearMarkers();
        ServiceLogger.Info("UpdateApplier: watching " + RequestPath);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (ReadRequest() is { } request)
                {
                    await ApplyAsync(request, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.Error("UpdateApplier: " + ex);
            }
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static string StagedPath(UpdateHandoff.UpdateRequest request)
        => Path.Combine(UpdateDirectory, UpdateHandoff.StagingDirectoryName, request.Version, request.FileName);

    internal static UpdateHandoff.UpdateRequest? ReadRequest() => UpdateHandoff.ReadJson<UpdateHandoff.UpdateRequest>(RequestPath);

    private static async Task ApplyAsync(UpdateHandoff.UpdateRequest request, CancellationToken ct)
    {
        ServiceLogger.Info($"UpdateApplier: request for v{request.Version} {request.FileName} from {request.RequestedBy} at {request.RequestedAtUtc}");
        var staged = StagedPath(request);
        var copy = TakeStagedFile(request, out var refusal);
        // The request is consumed: the app sees it picked up and does not stage it again.
        TryDelete(RequestPath);
        TryDelete(staged);
        try { Directory.Delete(Path.GetDirectoryName(staged)!); } catch { /* not empty or gone */ }

        (bool Ok, int ExitCode, string Message) outcome = (false, -1, refusal);
        try
        {
            if (copy is not null)
            {
                UpdateHandoff.WriteJson(InstallingPath, request);
                outcome = await InstallAsync(copy, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            outcome = (false, -1, "install aborted: " + ex.Message);
        }
        finally
        {
            if (copy is not null) TryDelete(copy);
        }
        WriteResult(request.Version, outcome.Ok, outcome.ExitCode, outcome.Message);
    }

    private static void WriteResult(string version, bool ok, int exitCode, string message)
    {
        var result = new UpdateHandoff.UpdateResult(version, ok, exitCode, DateTime.UtcNow.ToString("O"), message);
        UpdateHandoff.WriteJson(Path.Combine(UpdateDirectory, UpdateHandoff.ResultFileName), result);
        TryDelete(InstallingPath);
        ServiceLogger.Info($"UpdateApplier: v{version} ok={ok} exit={exitCode}: {message}");
    }

    /// <summary>
    /// Copies the request's staged file into the private folder and checks it against the request.
    /// Returns the copy's path, or null with the reason in <paramref name="refusal"/>.
    /// </summary>
    internal static string? TakeStagedFile(UpdateHandoff.UpdateRequest request, out string refusal)
    {
        var staged = StagedPath(request);
        var copy = Path.Combine(PrivateDirectory, Path.GetFileName(request.FileName));
        try
        {
            Directory.CreateDirectory(PrivateDirectory);
            File.Copy(staged, copy, overwrite: true);
            var size = new FileInfo(copy).Length;
            if (size != request.Size)
            {
                refusal = $"staged file is {size} bytes, the request says {request.Size}";
            }
            else
            {
                string sha256 = UpdateHandoff.Sha256Of(copy);
                refusal = string.Equals(sha256, request.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : $"staged file SHA-256 {sha256} does not match the request's {request.Sha256}";
            }
        }
        catch (Exception ex)
        {
            refusal = "cannot take the staged file: " + ex.Message;
        }
        if (refusal.Length == 0)
        {
            return copy;
        }
        TryDelete(copy);
        return null;
    }

    private static async Task<(bool Ok, int ExitCode, string Message)> InstallAsync(string msi, CancellationToken ct)
    {
        var trust = AuthenticodeVerifier.Verify(msi);
        if (!trust.Trusted)
        {
            return (false, -1, "installer signature not trusted: " + trust.Detail);
        }
        ServiceLogger.Info("UpdateApplier: installer signed by " + trust.SignerSubject);
        var platform = MsiPlatform.Read(msi, out var detail);
        if (platform is null)
        {
            return (false, -1, "cannot read the installer's platform: " + detail);
        }
        if (!MsiPlatform.Matches(platform))
        {
            return (false, -1, $"installer is for {platform}, this device needs {MsiPlatform.Required}");
        }

        // The upgrade marker holds the launcher while the app is gone; it is kept fresh until the end.
        using var refreshCts = new CancellationTokenSource();
        var refresher = RefreshMarkerAsync(ServiceBrand.UpgradeMarkerFile, refreshCts.Token);
        try
        {
            Touch(ServiceBrand.UpdateExitMarkerFile);
            await WaitForAppExitAsync(ct).ConfigureAwait(false);

            var log = Path.Combine(UpdateDirectory, $"install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            var exitCode = await RunMsiexecAsync(msi, log).ConfigureAwait(false);
            try { File.Copy(log, Path.Combine(UpdateDirectory, "last-install.log"), overwrite: true); }
            catch (Exception ex) { ServiceLogger.Warning("UpdateApplier: could not copy the install log: " + ex.Message); }

            return exitCode switch
            {
                0 => (true, 0, "installed"),
                3010 or 1641 => (true, exitCode, "installed; a restart finishes it"),
                _ => (false, exitCode, $"msiexec exited with {exitCode}"),
            };
        }
        finally
        {
            refreshCts.Cancel();
            await refresher.ConfigureAwait(false);
            ClearMarkers();
        }
    }

    private static async Task RefreshMarkerAsync(string path, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                Touch(path);
                await Task.Delay(MarkerRefreshInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Waits a bounded time for every app instance to exit after the exit marker.</summary>
    private static async Task WaitForAppExitAsync(CancellationToken ct)
    {
        var name = Path.GetFileNameWithoutExtension(ServiceBrand.ExecutablePath);
        var deadline = DateTime.UtcNow + AppExitWait;
        while (true)
        {
            var running = Process.GetProcessesByName(name);
            foreach (var p in running) p.Dispose();
            if (running.Length == 0)
            {
                return;
            }
            if (DateTime.UtcNow >= deadline)
            {
                ServiceLogger.Warning($"UpdateApplier: {running.Length} app instance(s) still running after {AppExitWait.TotalSeconds:0}s — installing anyway");
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
    }

    private static async Task<int> RunMsiexecAsync(string msi, string log)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            $"/i \"{msi}\" /qn /norestart /l*v \"{log}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        ServiceLogger.Info("UpdateApplier: msiexec " + psi.Arguments);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("msiexec did not start");
        // Not cancelled by a service stop: an install once begun runs to its end.
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>The exit marker goes before the upgrade marker, so a relaunched app never sees it.</summary>
    private static void ClearMarkers()
    {
        TryDelete(ServiceBrand.UpdateExitMarkerFile);
        TryDelete(ServiceBrand.UpgradeMarkerFile);
    }

    private static void Touch(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            ServiceLogger.Warning($"UpdateApplier: could not write {path}: {ex.Message}");
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { ServiceLogger.Warning($"UpdateApplier: could not delete {path}: {ex.Message}"); }
    }
}
