using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Tamper;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Periodic check for out-of-band changes to the service's registry
/// configuration. See <see cref="RegistryTamperDetector"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryTamperCheckSubscriber : LoopSubscriber
{
    public sealed override bool MachineScoped => true;

    public RegistryTamperCheckSubscriber()
        : base("RegistryTamperCheck", TimeSpan.FromMinutes(5), TimeSpan.Zero)
    { }

    public sealed override Task Action(CancellationToken ct)
    {
        // Cancellation is checked only before the detector starts; the token is not passed into
        // it.
        ct.ThrowIfCancellationRequested();
        return RegistryTamperDetector.CheckAsync();
    }
}
