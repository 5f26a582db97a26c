using System.IO;

namespace Torderio.Service.Brand;

/// <summary>
/// Names and paths the service shares with the app. The marker file names are the ones the app's
/// <c>ServiceLauncher</c> uses, so both sides read and write the same files.
/// </summary>
public static class ServiceBrand
{
    /// <summary>Service name registered with the SCM; equals the app's <c>BrandSettings.ServiceName</c>.</summary>
    public const string ServiceName = "TorderioService";

    /// <summary>
    /// <c>%ProgramData%\Torderio</c>. A dev-stage (Debug) build may move it with
    /// <c>NC_PROGRAMDATA_DIR</c>, as the app's BrandSettings does; a Release build ignores it.
    /// </summary>
    public static string ProgramDataDirectory =>
        IsDevStage
        && Environment.GetEnvironmentVariable("NC_PROGRAMDATA_DIR") is { } dir && !string.IsNullOrWhiteSpace(dir)
            ? dir.Trim()
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torderio");

    /// <summary>Decided when the service is built: a Debug build is dev stage, a Release build is production.</summary>
    private static bool IsDevStage =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>The app exe; the service exe is installed beside it.</summary>
    public static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, "Torderio.App.exe");

    public static string DeviceUuidFile => Marker("deviceUUID");

    public static string AutoLaunchDisabledFile => Marker("Xq7n2vBp9mTzR4kY8aL3wH6dF1cE5sA0");

    public static string UpgradeMarkerFile => Marker("jdB5aIr3MOFpZyQ990NqbYZ7zGOQ8TFk");

    public static string UninstallMarkerFile => Marker("bJ8Z0OrxmkjfWvNisEzyPQQGqTpMPcF5HdwcNp6GREgNAgWB");

    public static string TamperMarkerFile => Marker("lkj34509asldkfj304896uldkfjglkejdr");

    /// <summary>Written right before an update install; the app's UpdateExitMarkerWatcher exits on it.</summary>
    public static string UpdateExitMarkerFile => Marker("pN4kR8wZ2vX7mQ1tL5bH9cJ3dF6gA0sE");

    /// <summary>The app's per-session sign-out breadcrumb.</summary>
    public static string SessionEndingMarkerFile(uint sessionId) => Marker("hT6yU3sE9nD2wQ8kX5rB1mV4pL7cJ0aG-" + sessionId);

    /// <summary>A session-ending marker older than this is left over from a sign-out that never finished.</summary>
    public static readonly TimeSpan SessionEndingMarkerMaxAge = TimeSpan.FromMinutes(2);

    private static string Marker(string name) => Path.Combine(ProgramDataDirectory, name);
}
