using System;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.KeepAlive;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Polls every 30 seconds for the file-based uninstall marker written by
/// the service. When it is present, the uninstall is recorded through
/// <see cref="UninstallHandler"/> within its default budget. See
/// <see cref="ServiceLauncher.HasUninstallMarker"/>.
/// </summary>
public sealed class UninstallCheckSubscriber : LoopSubscriber
{
    private static TimeSpan UninstallBudget => UninstallHandler.DefaultBudget;

    public UninstallCheckSubscriber()
        : base(
            name: "UninstallCheck",
            period: TimeSpan.FromSeconds(30),
            firstFireDelay: TimeSpan.Zero)
    { }

    public override Task Action(CancellationToken ct)
    {
        // The marker is not cleared here. While it stays present, every 30-second tick records the
        // uninstall again.
        if (!ServiceLauncher.HasUninstallMarker()) return Task.CompletedTask;
        AppLogger.Warning(
            "UninstallCheck: uninstall marker present — recording tamper + final FullSync");
        // This blocks the loop's thread for up to the budget before the tick completes.
        UninstallHandler.RecordUninstallBlocking(UninstallBudget);
        return Task.CompletedTask;
    }
}
