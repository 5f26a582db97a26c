using System.Diagnostics;
using Torderio.App.Loop;

namespace Torderio.Tests.Lifecycle;

public class LoopTests
{
    private sealed class Recorder(string name, TimeSpan period, TimeSpan firstFireDelay, bool machineScoped = false, bool throws = false)
        : LoopSubscriber(name, period, firstFireDelay)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        public readonly List<long> TicksMs = new();
        public override bool MachineScoped => machineScoped;
        public int Count { get { lock (TicksMs) return TicksMs.Count; } }

        public override Task Action(CancellationToken ct)
        {
            lock (TicksMs) TicksMs.Add(_clock.ElapsedMilliseconds);
            if (throws) throw new InvalidOperationException("tick failed");
            return Task.CompletedTask;
        }
    }

    private static async Task WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task Fires_after_the_first_delay_then_on_its_period_past_a_throwing_tick_and_stops_on_cancel()
    {
        var timed = new Recorder("timed", TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(300));
        var throwing = new Recorder("throwing", TimeSpan.FromMilliseconds(50), TimeSpan.Zero, throws: true);
        using var cts = new CancellationTokenSource();
        var run = new MainLoop([timed, throwing], isPrimary: () => true).RunAsync(cts.Token);

        await WaitFor(() => timed.Count >= 3 && throwing.Count >= 3);
        Assert.InRange(timed.TicksMs[0], 290, 2000);
        Assert.All(timed.TicksMs.Zip(timed.TicksMs.Skip(1)), p => Assert.True(p.Second - p.First >= 90));

        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        var after = (timed.Count, throwing.Count);
        await Task.Delay(300);
        Assert.Equal(after, (timed.Count, throwing.Count));
    }

    [Fact]
    public async Task Runs_machine_scoped_subscribers_only_on_the_primary_instance()
    {
        var machine = new Recorder("machine", TimeSpan.FromMilliseconds(50), TimeSpan.Zero, machineScoped: true);
        var every = new Recorder("every", TimeSpan.FromMilliseconds(50), TimeSpan.Zero);
        using var cts = new CancellationTokenSource();
        var run = new MainLoop([machine, every], isPrimary: () => false).RunAsync(cts.Token);

        await WaitFor(() => every.Count >= 3);
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, machine.Count);
    }
}
