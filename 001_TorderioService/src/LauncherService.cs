using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using Torderio.Service.Brand;
using Torderio.Service.Update;

namespace Torderio.Service;

/// <summary>
/// Windows service host:
/// - OnStart logs and returns; background work lives in
///   StartLauncherLoopAsync (never block OnStart — third-party service rule).
/// - OnStop signals cancellation and waits a bounded interval.
/// - Power and session events are handled explicitly.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LauncherService : ServiceBase
{
    /// <summary>How often the launcher loop checks for a missing user instance.</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Don't relaunch a session more often than this. Gives a cold start time
    /// to show up as a process; without this an instance that is slow to
    /// start (the normal case right after login) gets spawned again and again.
    /// </summary>
    private static readonly TimeSpan LaunchCoolOff = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A logged-on session with no <c>explorer.exe</c> is usually still
    /// logging on, before the shell exists. Hold off this long so the instance
    /// comes up under the user's own shell. A shell that never appears is
    /// launched into anyway once this elapses.
    /// </summary>
    private static readonly TimeSpan ShellGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Require the instance to stay missing for at least one scan interval
    /// before relaunching. A <c>Process.GetProcessesByName</c> snapshot can
    /// race process start/exit; one absent tick is the harmless false
    /// positive, two in a row is a real crash.
    /// </summary>
    private static readonly TimeSpan VanishGrace = TickInterval;

    private CancellationTokenSource? _cts;
    private Task? _launcherTask;
    private volatile bool _stopping;
    private readonly object _loopGate = new();
    private readonly UpdateApplier _updateApplier = new();

    /// <summary>Tick of the last ProcessLauncher call, per session ID.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, long> _lastLaunchTicks = new();

    /// <summary>Tick each shell-less session was first seen, per session ID.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, long> _noShellSince = new();

    /// <summary>Sessions that have had an instance this service generation.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, bool> _hadInstance = new();

    /// <summary>Tick each session was first seen instance-less, per session ID.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, long> _vanishedAt = new();

    /// <summary>Sessions already reported as held for sign-out, so we log once.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, bool> _holdLogged = new();

    /// <summary>Sessions already recorded as a system-managed account, logged once.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, bool> _systemAccountLogged = new();

    /// <summary>
    /// Wakes the launcher loop for an immediate reconcile. Released by session
    /// change events; a full semaphore just means a wake is already pending.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>Latest watch-list summary, so the log only records changes.</summary>
    private string _lastWatchSummary = "";

    public LauncherService()
    {
        ServiceName = ServiceBrand.ServiceName;
        CanHandlePowerEvent = true;
        CanHandleSessionChangeEvent = true;
        CanPauseAndContinue = false;
        CanStop = true;
        // With CanShutdown false, the SCM does not call OnShutdown on system shutdown.
        CanShutdown = false;
    }

    protected override void OnStart(string[] args)
    {
        // Never block OnStart (third-party service rule).
        try
        {
            ServiceLogger.Info("OnStart");

            // The async method runs on this thread until its first pending await, so the first
            // tick (file checks, reconcile and any launch) runs before OnStart returns. Only a
            // later wait hands the loop to the thread pool.
            _launcherTask = StartLauncherLoopAsync();
            _updateApplier.Start();
        }
        catch (Exception ex)
        {
            ServiceLogger.Error($"OnStart failed: {ex}");
            // Do not Stop() ourselves in OnStart; surface via logs and let SCM retry.
        }
    }

    protected override void OnStop()
    {
        ServiceLogger.Info("OnStop");
        // Set before cancelling. EnsureLauncherLoopRunning checks this flag under _loopGate, so a
        // session or power event racing the stop cannot start a fresh loop after this point.
        _stopping = true;
        StopLauncherLoop();
        _updateApplier.Stop();

        var task = _launcherTask;
        if (task is not null)
        {
            try
            {
                // Bounded wait — never hang SCM stop on a laggy background task.
                task.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                ServiceLogger.Warning("Launcher task wait threw: " + ex.Message);
            }
        }

        ServiceLogger.Info("Stopped");
        ServiceLogger.Flush();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        ServiceLogger.Info($"OnPowerEvent: {powerStatus}");
        switch (powerStatus)
        {
            case PowerBroadcastStatus.QuerySuspend:
            case PowerBroadcastStatus.Suspend:
                // QuerySuspend cancels too. If the suspend is then vetoed, QuerySuspendFailed
                // restarts the loop below.
                StopLauncherLoop();
                break;
            case PowerBroadcastStatus.QuerySuspendFailed:
            case PowerBroadcastStatus.ResumeCritical:
            case PowerBroadcastStatus.ResumeSuspend:
            case PowerBroadcastStatus.ResumeAutomatic:
                EnsureLauncherLoopRunning(powerStatus.ToString());
                break;
            default:
                break;
        }

        return base.OnPowerEvent(powerStatus);
    }

    /// <summary>
    /// (Re)starts the launcher loop when it is not running. Power and session
    /// events are the common cases — a loop that ended without the service
    /// stopping would otherwise leave every later logon without its instance
    /// until the service restarts.
    /// </summary>
    private void EnsureLauncherLoopRunning(string why)
    {
        lock (_loopGate)
        {
            if (_stopping)
            {
                return;
            }

            var task = _launcherTask;
            var cts = _cts;
            // StopLauncherLoop nulls _cts, so after a stop or suspend the loop counts as not
            // running even if its task has not finished yet.
            if (task is not null && !task.IsCompleted && cts is { IsCancellationRequested: false })
            {
                ServiceLogger.Debug("Launcher loop already running (" + why + ")");
                return;
            }

            ServiceLogger.Info("Launcher loop is not running — starting it (" + why + ")");
            // The previous task is replaced without being awaited. StartLauncherLoopAsync installs
            // its own CancellationTokenSource in _cts.
            _launcherTask = StartLauncherLoopAsync();
        }
    }

    protected override void OnSessionChange(SessionChangeDescription sc)
    {
        // Act on final session states; lock and disconnect are only logged.
        switch (sc.Reason)
        {
            case SessionChangeReason.SessionLogon:
            case SessionChangeReason.SessionUnlock:
            case SessionChangeReason.RemoteConnect:
            case SessionChangeReason.ConsoleConnect:
                ServiceLogger.Info($"Session {sc.SessionId} {sc.Reason} — waking launcher");
                // Recovery path: if the loop died, restart it here rather than
                // waiting for a service restart.
                EnsureLauncherLoopRunning($"session {sc.SessionId} {sc.Reason}");
                Wake();
                break;
            case SessionChangeReason.SessionLogoff:
                // _noShellSince and _systemAccountLogged are not cleared here. The reconcile sweep
                // drops them once the session no longer appears among the candidates.
                ServiceLogger.Info($"Session {sc.SessionId} logoff");
                // Clear the per-session state. The instance owns its own
                // shutdown; the service does not kill it.
                _lastLaunchTicks.TryRemove((uint)sc.SessionId, out _);
                _hadInstance.TryRemove((uint)sc.SessionId, out _);
                _vanishedAt.TryRemove((uint)sc.SessionId, out _);
                _holdLogged.TryRemove((uint)sc.SessionId, out _);
                // Retire the session-ending marker so it does not hold a
                // later launch into this session ID.
                DeleteSessionEndingMarker((uint)sc.SessionId, "logoff");
                break;
            case SessionChangeReason.SessionLock:
            case SessionChangeReason.RemoteDisconnect:
            case SessionChangeReason.ConsoleDisconnect:
                ServiceLogger.Info($"Session {sc.SessionId} {sc.Reason}");
                break;
            default:
                ServiceLogger.Debug($"Session {sc.SessionId} {sc.Reason} (ignored)");
                break;
        }

        base.OnSessionChange(sc);
    }

    /// <summary>Cuts the current heartbeat delay short so the loop re-checks now.</summary>
    private void Wake()
    {
        try
        {
            // The semaphore's maximum is 1, so many session events before the loop waits collapse
            // into a single early tick.
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled; the loop will wake on that release.
        }
    }

    private async Task StartLauncherLoopAsync()
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The token is captured before StopLauncherLoop can dispose the source. Reading
        // IsCancellationRequested on it still works after disposal.
        var token = cts.Token;

        ServiceLogger.Info("Launcher loop start");
        // A new loop is a new service generation: re-announce every watched
        // session and any instances that survived this service restart.
        _lastWatchSummary = "";
        // _lastLaunchTicks and _noShellSince are kept, so cool-off and shell grace carry over into
        // a restarted loop.
        _hadInstance.Clear();
        _vanishedAt.Clear();
        _holdLogged.Clear();
        _systemAccountLogged.Clear();
        ClearSessionEndingMarkers();
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // No device UUID file means no launching at all. The loop re-checks every
                    // IdleInterval.
                    if (!File.Exists(ServiceBrand.DeviceUuidFile))
                    {
                        // Registration is not complete yet. Idle and continue
                        // rather than stopping the service.
                        ServiceLogger.Debug("deviceUUID missing - registration not complete, idling");
                        await WaitAsync(IdleInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    if (File.Exists(ServiceBrand.AutoLaunchDisabledFile))
                    {
                        ServiceLogger.Debug("Auto-launch disabled - idling");
                        await WaitAsync(IdleInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    var expected = ServiceBrand.ExecutablePath;
                    if (!File.Exists(expected))
                    {
                        ServiceLogger.Warning(expected + " missing - writing tamper marker");
                        WriteTamperMarker();
                        // While the executable stays missing, the marker is rewritten about once a
                        // minute, or sooner on a Wake.
                        await WaitAsync(TimeSpan.FromMinutes(1), token).ConfigureAwait(false);
                        continue;
                    }

                    // A true result means this tick has already waited, and reconciling is skipped
                    // while the marker exists.
                    if (await HandleMarkerFileAsync(ServiceBrand.UpgradeMarkerFile, "Upgrade", token).ConfigureAwait(false))
                    {
                        continue;
                    }

                    if (await HandleMarkerFileAsync(ServiceBrand.UninstallMarkerFile, "Uninstall", token).ConfigureAwait(false))
                    {
                        continue;
                    }

                    if (!ReconcileSessions())
                    {
                        await WaitAsync(IdleInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    await WaitAsync(TickInterval, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The filter lets only a cancellation tied to our own token end the loop. Any
                    // other OperationCanceledException is logged as a failed tick.
                    return;
                }
                catch (Exception ex)
                {
                    // Do not let one bad tick kill the whole background loop
                    ServiceLogger.Error($"Launcher tick failed: {ex}");
                    // A stop during this back-off ends the loop instead of escaping the outer
                    // catch.
                    try { await WaitAsync(IdleInterval, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            ServiceLogger.Info("Launcher loop exit");
        }
    }

    /// <summary>
    /// One reconcile pass: launch the instance into any logged-on session that
    /// lost its own. Instances are counted per session by their actual session
    /// ID. No logged-on session → false (caller idles).
    /// </summary>
    private bool ReconcileSessions()
    {
        var sessions = ProcessLauncher.CandidateSessions();
        var perSession = FindBrandProcessesBySession();
        var shellSessions = FindShellSessions();

        // Drop cool-off entries for sessions that no longer exist so the
        // maps don't grow unboundedly across many logon/logoff cycles.
        foreach (var known in _lastLaunchTicks.Keys.ToArray())
        {
            if (!sessions.Any(c => c.SessionId == known))
            {
                _lastLaunchTicks.TryRemove(known, out _);
            }
        }
        foreach (var known in _noShellSince.Keys.ToArray())
        {
            if (!sessions.Any(c => c.SessionId == known))
            {
                _noShellSince.TryRemove(known, out _);
            }
        }
        // Same for the vanish, hold, instance and system-account trackers.
        foreach (var known in _vanishedAt.Keys
                     .Concat(_holdLogged.Keys)
                     .Concat(_hadInstance.Keys)
                     .Concat(_systemAccountLogged.Keys)
                     .Distinct().ToArray())
        {
            if (!sessions.Any(c => c.SessionId == known))
            {
                _vanishedAt.TryRemove(known, out _);
                _holdLogged.TryRemove(known, out _);
                _hadInstance.TryRemove(known, out _);
                _systemAccountLogged.TryRemove(known, out _);
            }
        }

        // The trackers above are swept before this return, so they empty out once every session is
        // gone.
        if (sessions.Count == 0)
        {
            // No logged-on session.
            ServiceLogger.Debug("No logged-on user session, idling");
            LogWatchSummary("(no logged-on session)");
            return false;
        }

        var now = Environment.TickCount64;
        foreach (var info in sessions)
        {
            // Track system-managed sign-in broker sessions but never launch
            // into them, so the app never paints over the sign-in screen.
            if (ProcessLauncher.IsSystemManagedAccount(info.UserName))
            {
                // TryAdd succeeds only the first time, so the broker session is logged once per
                // session ID until the sweep or a loop restart clears it.
                if (_systemAccountLogged.TryAdd(info.SessionId, true))
                {
                    ServiceLogger.Info($"Session {info.SessionId} ({info.Describe()}): Windows sign-in broker account — never launching");
                }
                continue;
            }

            if (perSession.ContainsKey(info.SessionId))
            {
                // Seeing the instance resets vanish-confirm and the sign-out hold. The next
                // absence starts a new grace, and a new hold is logged again.
                _vanishedAt.TryRemove(info.SessionId, out _);
                _holdLogged.TryRemove(info.SessionId, out _);
                continue;
            }

            // Session-ending marker: the user is signing out. Hold until the
            // marker ages out or the session is gone.
            if (IsSessionEnding(info.SessionId))
            {
                continue;
            }

            // Cool-off: gives a cold start time to register as a process.
            if (_lastLaunchTicks.TryGetValue(info.SessionId, out var lastLaunch) &&
                now - lastLaunch < (long)LaunchCoolOff.TotalMilliseconds)
            {
                ServiceLogger.Debug($"Session {info.SessionId}: launched {(now - lastLaunch) / 1000}s ago, cooling off");
                continue;
            }

            // Record first absence for this session (idempotent via TryAdd).
            if (_hadInstance.ContainsKey(info.SessionId))
            {
                // Only a session that had an instance gets a vanish stamp. A session that never
                // had one (a fresh logon) skips vanish-confirm and launches on this pass.
                _vanishedAt.TryAdd(info.SessionId, now);
            }

            // Vanish-confirm: require absence to span at least one scan interval
            // before relaunching.
            if (_vanishedAt.TryGetValue(info.SessionId, out var firstSeen) &&
                now - firstSeen < (long)VanishGrace.TotalMilliseconds)
            {
                ServiceLogger.Info($"Session {info.SessionId}: instance vanished {(now - firstSeen) / 1000}s ago — waiting one tick before relaunching");
                continue;
            }

            if (!shellSessions.Contains(info.SessionId))
            {
                // A user is signed in but their desktop shell isn't up yet.
                var waiting = _noShellSince.GetOrAdd(info.SessionId, now);
                if (now - waiting < (long)ShellGrace.TotalMilliseconds)
                {
                    ServiceLogger.Debug($"Session {info.SessionId}: no shell (explorer) yet, waiting ({(now - waiting) / 1000}s)");
                    continue;
                }
                ServiceLogger.Info($"Session {info.SessionId}: no shell after {ShellGrace.TotalSeconds:0}s — launching anyway");
            }
            else
            {
                // Clearing the stamp when a shell is seen means a later loss of the shell starts a
                // full new grace period.
                _noShellSince.TryRemove(info.SessionId, out _);
            }

            ServiceLogger.Info($"Session {info.SessionId} ({info.Describe()}) has no instance — launching");
            _lastLaunchTicks[info.SessionId] = now;

            try
            {
                const string extraArgs = "--service-launched";
                // The path is quoted so a space in the install directory does not split the
                // command line.
                var cmdLine = "\"" + ServiceBrand.ExecutablePath + "\" " + extraArgs;
                var workingDirectory = Path.GetDirectoryName(ServiceBrand.ExecutablePath);
                var pid = ProcessLauncher.StartProcessAsUser(
                    info.SessionId,
                    ServiceBrand.ExecutablePath,
                    cmdLine,
                    workingDirectory,
                    true);
                ServiceLogger.Info($"Launched pid={pid} into session {info.SessionId}");
                // Count the new instance in this pass so it is recorded in
                // _hadInstance and the watch summary right away.
                perSession[info.SessionId] = new List<int> { (int)pid };
                _vanishedAt.TryRemove(info.SessionId, out _);
            }
            catch (Exception ex)
            {
                ServiceLogger.Error($"Launch into session {info.SessionId} failed: {ex.Message}");
            }
        }

        // Drop _hadInstance entries for sessions with no current instance so
        // genuine crashes are caught next scan.
        foreach (var sessionId in _hadInstance.Keys.ToArray())
        {
            if (!perSession.ContainsKey(sessionId))
            {
                _hadInstance.TryRemove(sessionId, out _);
                // _vanishedAt is NOT cleared here: vanish-confirm needs it to
                // survive across ticks. It is cleared only when the instance is
                // confirmed alive or the session is gone entirely.
            }
        }
        // Record sessions with confirmed instances.
        foreach (var sessionId in perSession.Keys)
        {
            _hadInstance[sessionId] = true;
        }

        // For example, {2: [1234], 1: [88, 99]} becomes "88+99@1, 1234@2", with sessions in
        // ascending order and pids in discovery order.
        LogWatchSummary(string.Join(", ", perSession.OrderBy(kv => kv.Key).Select(kv => $"{string.Join("+", kv.Value)}@{kv.Key}")));
        return true;
    }

    /// <summary>
    /// True while the session is signing out (the instance dropped its
    /// session-ending marker — see ServiceBrand.SessionEndingMarkerFile). A
    /// launch into a session that is being torn down can only fail. While this
    /// returns true the tick holds off entirely: neither _noShellSince nor the
    /// vanish trackers advance. A marker older than the allowed age is deleted.
    /// </summary>
    private bool IsSessionEnding(uint sessionId)
    {
        var marker = ServiceBrand.SessionEndingMarkerFile(sessionId);
        try
        {
            if (!File.Exists(marker))
            {
                return false;
            }
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(marker);
            // A negative age (the clock moved back, or a future timestamp) counts as stale, just
            // like one past SessionEndingMarkerMaxAge.
            if (age < TimeSpan.Zero || age > ServiceBrand.SessionEndingMarkerMaxAge)
            {
                // Stale past the grace window: clear it and launch.
                ServiceLogger.Warning($"Session {sessionId}: session-ending marker is {age.TotalSeconds:F0}s old — stale, deleting");
                File.Delete(marker);
                _holdLogged.TryRemove(sessionId, out _);
                return false;
            }
            if (_holdLogged.TryAdd(sessionId, true))
            {
                ServiceLogger.Info($"Session {sessionId}: signing out ({age.TotalSeconds:F0}s ago) — not launching into a session that is ending");
            }
            else
            {
                ServiceLogger.Debug($"Session {sessionId}: still signing out ({age.TotalSeconds:F0}s), holding");
            }
            return true;
        }
        catch (Exception ex)
        {
            ServiceLogger.Debug($"Session {sessionId}: session-ending marker check failed: {ex.Message}");
            // If the check fails, the session is treated as not ending, so the launch can go
            // ahead.
            return false;
        }
    }

    private static void DeleteSessionEndingMarker(uint sessionId, string reason)
    {
        var marker = ServiceBrand.SessionEndingMarkerFile(sessionId);
        try
        {
            if (!File.Exists(marker))
            {
                return;
            }
            File.Delete(marker);
            ServiceLogger.Info($"Session {sessionId}: session-ending marker cleared ({reason})");
        }
        catch (Exception ex)
        {
            ServiceLogger.Warning($"Session {sessionId}: could not delete the session-ending marker: {ex.Message}");
        }
    }

    /// <summary>
    /// Startup sweep: deletes session-ending markers left over from before
    /// this loop started. A session still signing out re-writes its marker.
    /// </summary>
    private static void ClearSessionEndingMarkers()
    {
        try
        {
            var dir = ServiceBrand.ProgramDataDirectory;
            if (!Directory.Exists(dir))
            {
                return;
            }
            // Only files with this fixed prefix are removed. Everything else in the directory is
            // left alone.
            foreach (var file in Directory.EnumerateFiles(dir, "hT6yU3sE9nD2wQ8kX5rB1mV4pL7cJ0aG-*"))
            {
                try
                {
                    File.Delete(file);
                    ServiceLogger.Info("Cleared leftover session-ending marker " + Path.GetFileName(file));
                }
                catch (Exception ex)
                {
                    ServiceLogger.Warning("Could not delete " + file + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            ServiceLogger.Warning("Session-ending marker sweep failed: " + ex.Message);
        }
    }

    /// <summary>Logs the watch list once per change instead of once per tick.</summary>
    private void LogWatchSummary(string summary)
    {
        // The first non-empty summary after a loop restart is always logged, because the restart
        // resets _lastWatchSummary to "".
        if (summary == _lastWatchSummary)
        {
            return;
        }
        _lastWatchSummary = summary;
        ServiceLogger.Info("Watching: " + (summary.Length == 0 ? "(none)" : summary));
    }

    /// <summary>
    /// Awaited delay that returns early when a session event calls
    /// <see cref="Wake"/>. Throws OperationCanceledException at stop,
    /// like Task.Delay(…, token).
    /// </summary>
    private async Task WaitAsync(TimeSpan delay, CancellationToken token)
        => await _wake.WaitAsync(delay, token).ConfigureAwait(false);

    private async Task<bool> HandleMarkerFileAsync(string path, string label, CancellationToken token)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // Local write time is compared with local now, and a marker older than one minute is
        // deleted.
        var age = DateTime.Now - File.GetLastWriteTime(path);
        if (age.TotalMinutes > 1)
        {
            ServiceLogger.Warning($"{label} marker is {age.TotalSeconds:F0}s old (>1min) - stale, deleting");
            try { File.Delete(path); }
            catch (Exception ex) { ServiceLogger.Error("Delete " + label + " marker failed: " + ex.Message); }
            // After deleting, a short wait lets the loop re-check right away. A marker that could
            // not be deleted is reported again on that pass.
            await WaitAsync(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
        }
        else
        {
            ServiceLogger.Info($"{label} marker is {age.TotalSeconds:F0}s old - waiting 10s");
            await WaitAsync(IdleInterval, token).ConfigureAwait(false);
        }
        return true;
    }

    private static HashSet<uint> FindShellSessions()
    {
        var shellSessions = new HashSet<uint>();
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            // Each Process is disposed whether it is counted or skipped.
            using var owned = process;
            try
            {
                if (owned.HasExited)
                {
                    continue;
                }
                shellSessions.Add((uint)owned.SessionId);
            }
            catch (Exception ex)
            {
                ServiceLogger.Debug($"Skipping explorer pid {owned.Id}: {ex.Message}");
            }
        }
        return shellSessions;
    }

    /// <summary>Live brand processes grouped by their real session ID. Processes whose main module path differs are ignored.</summary>
    private static Dictionary<uint, List<int>> FindBrandProcessesBySession()
    {
        var perSession = new Dictionary<uint, List<int>>();
        // GetProcessesByName takes the name without ".exe", so ExecutablePath is stripped to its
        // file name.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ServiceBrand.ExecutablePath)))
        {
            using var owned = process;
            try
            {
                if (owned.HasExited)
                {
                    continue;
                }

                // Only processes at exactly ExecutablePath (case-insensitive) are counted. A
                // same-named binary elsewhere, or a process whose module cannot be read, does not
                // suppress a launch.
                var mainModule = ProcessLauncher.GetMainModuleFileName(owned, 1024);
                if (!string.Equals(mainModule, ServiceBrand.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sessionKey = (uint)owned.SessionId;
                if (!perSession.TryGetValue(sessionKey, out var pids))
                {
                    pids = new List<int>();
                    perSession[sessionKey] = pids;
                }
                pids.Add(owned.Id);
            }
            catch (Exception ex)
            {
                ServiceLogger.Debug($"Skipping pid {owned.Id}: {ex.Message}");
            }
        }
        return perSession;
    }

    private void StopLauncherLoop()
    {
        lock (_loopGate)
        {
            var cts = _cts;
            if (cts is not null)
            {
                ServiceLogger.Debug("Cancelling launcher loop token");
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed — ignore.
                }
                // Disposed right after Cancel. Any later StopLauncherLoop sees _cts as null and
                // does nothing.
                cts.Dispose();
                _cts = null;
            }
        }
    }

    private static void WriteTamperMarker()
    {
        try
        {
            File.WriteAllText(ServiceBrand.TamperMarkerFile, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            ServiceLogger.Error("Write tamper marker failed: " + ex.Message);
        }
    }
}
