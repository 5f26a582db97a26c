using Torderio.App.Backend;
using Torderio.App.Logging;
using Torderio.App.Tamper;
using Torderio.App.Utils;

namespace Torderio.App.Lifecycle;

/// <summary>
/// Records an uninstall before the process goes away.
///
/// <para>Two phases:</para>
/// <list type="number">
///   <item><b>Phase 1 — record tamper.</b> The primary instance reports
///         the <c>uninstall</c> tamper.</item>
///   <item><b>Phase 2 — network last (best effort).</b> Run
///         <c>FullSync</c> and, on the primary, <c>ReportUninstall</c>.
///         Each failure is logged and ignored.</item>
/// </list>
/// </summary>
public static class UninstallHandler
{
    /// <summary>
    /// Zero until the first call to RecordUninstallBlocking, then 1 for the rest of the process, so
    /// the handler runs at most once.
    /// </summary>
    private static int _fired;

    /// <summary>
    /// Synchronous entry point. Runs <c>RunAsync</c> on the thread pool
    /// and blocks the calling thread for at most <paramref name="timeout"/>.
    /// Only the first call does any work.
    /// </summary>
    public static void RecordUninstallBlocking(TimeSpan timeout)
    {
        // Atomic test-and-set, so of two racing callers exactly one sees 0 and proceeds; every
        // later call returns at once.
        if (Interlocked.CompareExchange(ref _fired, 1, 0) != 0)
        {
            AppLogger.Debug("UninstallHandler: uninstall already recorded, skipping");
            return;
        }

        AppLogger.Critical($"UninstallHandler: recording uninstall tamper (timeout={timeout.TotalMilliseconds}ms)");

        try
        {
            // Run on a thread-pool Task; we own the deadline.
            var task = Task.Run(RunAsync);
            // Returns false on timeout without cancelling the task; RunAsync keeps running in the
            // background and may still reach the exit request.
            var ok = task.Wait(timeout);
            if (!ok)
            {
                AppLogger.Warning($"UninstallHandler: timed out after {timeout.TotalMilliseconds}ms — abandoning in-flight work");
            }
        }
        catch (AggregateException aex) when (aex.InnerException is not null)
        {
            // Wait wraps a fault from RunAsync in an AggregateException; the inner exception
            // carries the useful message.
            AppLogger.Error($"UninstallHandler: work threw: {aex.InnerException.Message}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"UninstallHandler: blocking wait threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Order matters: tamper first, then the sync, then the backend call, then the exit request, so
    /// the exit only comes after the best-effort network work.
    /// </summary>
    private static async Task RunAsync()
    {
        // Only the PRIMARY instance records the uninstall tamper and
        // makes the /uninstall round-trip.
        //
        // Election wait: give the primary election up to 6s to finish so
        // a real uninstall that races startup isn't skipped.
        PrimaryInstance.WaitForElection(TimeSpan.FromSeconds(6));
        // Read once so phase 1 and the backend call agree even if the primary flag changes
        // mid-run.
        var isPrimary = PrimaryInstance.IsPrimary;
        if (isPrimary)
        {
            // Phase 1 — record the uninstall tamper.
            await TampTamp.ReportTamperAsync(new TamperType.Uninstall())
                .ConfigureAwait(false);
        }
        else
        {
            AppLogger.Info("UninstallHandler: secondary instance — the primary records the uninstall tamper and makes the /uninstall call");
        }

        // Phase 2 — best-effort final sync.
        try
        {
            // Runs on every instance, primary or not, and a failure here does not stop the
            // primary's backend call below.
            await AppManager.Shared.FullSyncAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"UninstallHandler: final FullSync threw: {ex.Message}");
        }

        // Primary only: tell the backend the device was uninstalled.
        // Best-effort.
        if (isPrimary)
        {
            try
            {
                await AwsCommunicator.Shared.ReportUninstallAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"UninstallHandler: ReportUninstall threw: {ex.Message}");
            }
        }

        // Mute ShutdownHandler's tamper path so our own exit doesn't
        // double-count, then request the real exit. This method runs on
        // a background thread, so the exit goes through
        // RequestRealExitFromBackground.
        ShutdownHandler.SuppressShutdownTamper();
        // App.Current can be null, for example before the app object exists; then no exit is
        // requested from here.
        if (App.Current is { } app)
        {
            app.RequestRealExitFromBackground();
        }
    }

    /// <summary>
    /// Hard ceiling on the entire handler.
    /// </summary>
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(30);
}
