using Torderio.App.KeepAlive;
using Torderio.App.Logging;
using Torderio.App.Tamper;

namespace Torderio.App.Lifecycle;

/// <summary>
/// What the app does as it goes away. A real exit (the user's, or one the app asks for itself)
/// reports the shutdown tamper unless something suppressed it first; the end of the Windows session
/// is marked for the keep-alive service instead, so it does not count as the app being killed.
/// </summary>
public static class ShutdownHandler
{
    /// <summary>How long a real exit waits for the tamper to be recorded.</summary>
    private static readonly TimeSpan TamperBudget = TimeSpan.FromSeconds(5);

    private static volatile bool _tamperSuppressed;
    private static volatile bool _sessionEnding;

    /// <summary>
    /// For exits the app itself records elsewhere (an uninstall, an update), so the exit that
    /// follows is not also reported as a shutdown.
    /// </summary>
    public static void SuppressShutdownTamper()
    {
        _tamperSuppressed = true;
        AppLogger.Info("ShutdownHandler: shutdown tamper suppressed");
    }

    /// <summary>
    /// The app is exiting for real: the loop stops, the shutdown tamper unless suppressed or the
    /// session is ending.
    /// </summary>
    public static void OnRealExit()
    {
        AppManager.Shared.Stop();
        if (_tamperSuppressed || _sessionEnding)
        {
            AppLogger.Info("ShutdownHandler: real exit, shutdown tamper suppressed");
        }
        else
        {
            AppLogger.Warning("ShutdownHandler: real exit, reporting shutdown tamper");
            if (!Task.Run(() => TampTamp.ReportTamperAsync(new TamperType.Shutdown())).Wait(TamperBudget))
                AppLogger.Warning($"ShutdownHandler: shutdown tamper not recorded within {TamperBudget.TotalSeconds}s");
        }
        AppLogger.Flush();
    }

    /// <summary>
    /// The Windows session is ending (sign-out, restart): the service holds its relaunch, and an
    /// exit is no shutdown tamper.
    /// </summary>
    public static void OnSessionEnding()
    {
        _sessionEnding = true;
        ServiceLauncher.MarkSessionEnding();
    }

    /// <summary>
    /// The session end was cancelled: the app stays, the service may relaunch it again, and an exit
    /// is reported again.
    /// </summary>
    public static void OnSessionEndCancelled()
    {
        _sessionEnding = false;
        ServiceLauncher.ClearSessionEnding();
    }
}
