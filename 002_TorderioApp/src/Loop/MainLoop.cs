using Torderio.App.Logging;
using Torderio.App.Utils;

namespace Torderio.App.Loop;

/// <summary>
/// Runs each subscriber on the thread pool, off the UI thread, on its own schedule, so a tick that
/// blocks (UninstallCheck can for up to 30 s) holds back no other subscriber.
/// </summary>
public sealed class MainLoop
{
    private readonly IReadOnlyList<LoopSubscriber> _subscribers;
    private readonly Func<bool> _isPrimary;

    /// <param name="isPrimary">Whether this process runs the machine-scoped subscribers; the
    /// primary-instance election unless given.</param>
    public MainLoop(IEnumerable<LoopSubscriber> subscribers, Func<bool>? isPrimary = null)
    {
        _subscribers = subscribers.ToList();
        // The boot waits for the election before it starts the loop.
        _isPrimary = isPrimary ?? (() => PrimaryInstance.IsPrimary);
    }

    /// <summary>Completes once <paramref name="ct"/> is cancelled and every subscriber has stopped.</summary>
    public Task RunAsync(CancellationToken ct)
    {
        AppLogger.Info($"MainLoop: starting {string.Join(", ", _subscribers.Select(s => s.Name))}");
        return Task.WhenAll(_subscribers.Select(s => Task.Run(() => RunSubscriberAsync(s, ct))));
    }

    private async Task RunSubscriberAsync(LoopSubscriber subscriber, CancellationToken ct)
    {
        try
        {
            await Task.Delay(subscriber.FirstFireDelay, ct).ConfigureAwait(false);
            while (true)
            {
                await TickAsync(subscriber, ct).ConfigureAwait(false);
                await Task.Delay(subscriber.Period, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            AppLogger.Debug($"MainLoop: {subscriber.Name} stopped");
        }
    }

    private async Task TickAsync(LoopSubscriber subscriber, CancellationToken ct)
    {
        if (subscriber.MachineScoped && !_isPrimary())
        {
            AppLogger.Debug($"MainLoop: {subscriber.Name} skipped (secondary instance)");
            return;
        }
        try
        {
            await subscriber.Action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"MainLoop: {subscriber.Name} tick failed: {ex}");
        }
    }
}
