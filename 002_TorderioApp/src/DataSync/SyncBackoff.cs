namespace Torderio.App.DataSync;

/// <summary>
/// Holds sync rounds back after failures: each failed round in a row waits
/// <see cref="UploadPolicy.BackoffAfter"/> of the streak; a clean round resets it.
/// </summary>
public sealed class SyncBackoff
{
    private int _streak;
    private bool _failed;
    private long _holdUntilMs;

    public void BeginRound() => _failed = false;

    public void ReportFailure() => _failed = true;

    /// <summary>Returns the wait before the next round.</summary>
    public TimeSpan EndRound(long nowMs)
    {
        _streak = _failed ? _streak + 1 : 0;
        var wait = UploadPolicy.BackoffAfter(_streak);
        _holdUntilMs = nowMs + (long)wait.TotalMilliseconds;
        return wait;
    }

    public bool ShouldSkip(long nowMs) => nowMs < _holdUntilMs;
}
