namespace Torderio.App.Screenshot;

/// <summary>
/// What the capture pass last found about screen capture on this desktop. Nothing in this build
/// captures screenshots, so the dashboard shows the check as not done yet.
/// </summary>
public static class ScreenshotTaker
{
    /// <summary>
    /// Windows of other processes that hide themselves from screen capture (display affinity) as of
    /// the latest capture: empty when none, null while no capture has looked yet.
    /// </summary>
    public static IReadOnlyList<string>? LatestAffinityOffenders { get; }
}
