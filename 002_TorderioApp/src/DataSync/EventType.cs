namespace Torderio.App.DataSync;

/// <summary>
/// Event names are sent as these literal strings, so changing a value changes what the server
/// receives and may stop older records matching.
/// </summary>
public static class EventType
{
    /// <summary>
    /// On and off events come in pairs; keep both members of a pair in step when renaming.
    /// </summary>
    public const string PhoneOff = "Phone Turned Off";
    public const string PhoneOn = "Phone Turned On";

    public const string SafeModeStarted = "Safe Mode Launched";
    public const string SafeModeEnded = "Safe Mode Ended";

    public const string ScreenshotTaken = "Screenshot Taken";
    public const string ScreenshotNotTaken = "Screenshot NOT Taken";

    public const string ScreenOn = "Screen On";
    public const string ScreenOff = "Screen Off";

    public const string TorderixStarted = "Torderix App Launched";
    public const string TorderixShutdown = "Torderix App Shutdown";

    public const string AppOpened = "App Opened";
    public const string AppClosed = "App Closed";
    public const string AppDetailsChanged = "Content Changed";

    public const string TamperDetected = "Tamper Detected";

    public const string Exception = "App Error";

    /// <summary>
    /// Emitted when the foreground app process is suspended (minimize / lose focus).
    /// </summary>
    public const string AppPaused = "App Paused";

    /// <summary>
    /// Emitted when a previously suspended app process is resumed and comes back to the
    /// foreground. See <see cref="AppPaused"/>.
    /// </summary>
    public const string AppResumed = "App Resumed";
}

/// <summary>
/// Lowercase camel-case strings stored per row; a row is expected to move from notSynced to
/// pendingSync to synced.
/// </summary>
public static class SyncStatus
{
    public const string NotSynced = "notSynced";
    public const string PendingSync = "pendingSync";
    public const string Synced = "synced";
}
