namespace Torderio.App.Loop;

/// <summary>
/// One periodic job of the main loop: run first after <see cref="FirstFireDelay"/>, then every
/// <see cref="Period"/>.
/// </summary>
public abstract class LoopSubscriber
{
    protected LoopSubscriber(string name, TimeSpan period, TimeSpan firstFireDelay)
    {
        Name = name;
        Period = period;
        FirstFireDelay = firstFireDelay;
    }

    public string Name { get; }

    public TimeSpan Period { get; }

    public TimeSpan FirstFireDelay { get; }

    /// <summary>
    /// Machine-wide checks run in one app process per machine only, the primary instance; the
    /// rest run in every instance.
    /// </summary>
    public virtual bool MachineScoped => false;

    /// <summary>One tick. A throw is logged by the loop and the next tick still comes.</summary>
    public abstract Task Action(CancellationToken ct);
}
