using Torderio.App.Logging;

namespace Torderio.App.Utils;

/// <summary>
/// Elects one app process per machine, across sessions, to run the machine-wide checks: the one
/// holding a <c>Global\</c> mutex, kept by a dedicated thread for the process's life. The election
/// starts on first use and runs in the background. When the mutex cannot be had at all, this
/// process counts as primary, so the machine-wide checks still run.
/// </summary>
public static class PrimaryInstance
{
    private static readonly ManualResetEventSlim Elected = new(false);
    private static volatile bool _isPrimary;

    static PrimaryInstance()
    {
        new Thread(HoldElection) { IsBackground = true, Name = "PrimaryInstance" }.Start();
    }

    public static bool IsPrimary => _isPrimary;

    /// <summary>Blocks until the election is decided or <paramref name="timeout"/> passes.</summary>
    public static void WaitForElection(TimeSpan timeout) => Elected.Wait(timeout);

    private static void HoldElection()
    {
        Mutex mutex;
        try
        {
            mutex = CrossSessionMutex.Create(CrossSessionMutex.GlobalName("Primary"), out _);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"PrimaryInstance: mutex unavailable ({ex.Message}) — acting as primary");
            _isPrimary = true;
            Elected.Set();
            return;
        }

        // Secondary instances take over when the primary exits.
        while (CrossSessionMutex.TryHold(mutex, TimeSpan.FromSeconds(5)) is null)
        {
            Elected.Set();
        }
        _isPrimary = true;
        Elected.Set();
        AppLogger.Info("PrimaryInstance: this process is the primary instance");
        Thread.Sleep(Timeout.Infinite);
    }
}
