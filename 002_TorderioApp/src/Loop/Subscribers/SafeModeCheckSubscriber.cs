/*
 * Runs SafeModeDetector.CheckAsync on each five-minute loop tick, the first one with no delay.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Tamper;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Periodic Safe Mode detection — see <see cref="SafeModeDetector"/>.
/// Cadence 5 min.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SafeModeCheckSubscriber : LoopSubscriber
{
    public sealed override bool MachineScoped => true;

    public SafeModeCheckSubscriber()
        : base("SafeModeCheck", TimeSpan.FromMinutes(5), TimeSpan.Zero)
    { }

    public sealed override Task Action(CancellationToken ct)
    {
        // Cancellation is checked only here; the detector gets no token, so a check that has
        // already started runs to the end.
        ct.ThrowIfCancellationRequested();
        return SafeModeDetector.CheckAsync();
    }
}
