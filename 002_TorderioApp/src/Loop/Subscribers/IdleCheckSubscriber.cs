using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Logging;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Keeps <see cref="IsDeviceIdle"/>: the user of this session has given no keyboard or mouse input
/// for <see cref="IdleAfter"/>, as <c>GetLastInputInfo</c> tells.
/// </summary>
public sealed class IdleCheckSubscriber : LoopSubscriber
{
    private static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);

    private static volatile bool _isDeviceIdle;

    /// <summary>False until the first tick, and while the input time cannot be read.</summary>
    public static bool IsDeviceIdle => _isDeviceIdle;

    public IdleCheckSubscriber()
        : base("IdleCheck", TimeSpan.FromSeconds(30), TimeSpan.Zero)
    { }

    public override Task Action(CancellationToken ct)
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info))
        {
            AppLogger.Debug("IdleCheck: GetLastInputInfo failed");
            _isDeviceIdle = false;
            return Task.CompletedTask;
        }
        // Both are GetTickCount milliseconds, which wrap after 49.7 days; unsigned subtraction
        // still gives the elapsed time.
        var idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
        var idle = idleMs >= IdleAfter.TotalMilliseconds;
        if (idle != _isDeviceIdle)
            AppLogger.Info($"IdleCheck: device {(idle ? "idle" : "active")} (last input {idleMs / 1000}s ago)");
        _isDeviceIdle = idle;
        return Task.CompletedTask;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
}
