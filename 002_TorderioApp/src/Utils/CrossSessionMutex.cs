using System.Security.AccessControl;
using System.Security.Principal;
using Torderio.App.Brand;

namespace Torderio.App.Utils;

/// <summary>
/// Named mutexes shared by the app's instances in every Windows session (<c>Global\</c> names,
/// opened by any signed-in user).
/// </summary>
public static class CrossSessionMutex
{
    public static string GlobalName(string purpose) => $@"Global\{BrandSettings.Name}-{purpose}";

    /// <summary>Creates or opens the mutex with an access rule that lets every session use it. May throw.</summary>
    public static Mutex Create(string name, out bool createdNew)
    {
        var security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            MutexRights.Synchronize | MutexRights.Modify,
            AccessControlType.Allow));
        return MutexAcl.Create(false, name, out createdNew, security);
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/>; null on timeout. An abandoned mutex counts as
    /// acquired. Dispose the result on the same thread to release it.
    /// </summary>
    public static IDisposable? TryHold(Mutex mutex, TimeSpan timeout)
    {
        try
        {
            if (!mutex.WaitOne(timeout)) return null;
        }
        catch (AbandonedMutexException) { }
        return new Held(mutex);
    }

    private sealed class Held(Mutex mutex) : IDisposable
    {
        private Mutex? _mutex = mutex;

        public void Dispose() => Interlocked.Exchange(ref _mutex, null)?.ReleaseMutex();
    }
}
