using System.IO;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.Updater;

/// <summary>
/// App side of the update handoff with the keep-alive service: the app stages a verified installer and
/// a request under <c>%ProgramData%\Torderio\update</c>; the service installs it and leaves a result.
/// </summary>
public static partial class UpdateHandoff
{
    private static string UpdateDirectory => Path.Combine(BrandSettings.ProgramDataDirectory, UpdateDirectoryName);

    private static string RequestPath => Path.Combine(UpdateDirectory, RequestFileName);

    private static string ResultPath => Path.Combine(UpdateDirectory, ResultFileName);

    /// <summary>Where NetSparkle downloads to; AppUpdater deletes each download once it is staged.</summary>
    public static string DownloadDirectory => Path.Combine(UpdateDirectory, "download");

    /// <summary>NetSparkle's own JSON configuration file.</summary>
    public static string NetSparkleStatePath => Path.Combine(BrandSettings.LocalAppDataDirectory, "NetSparkle.json");

    /// <summary>Staged installers, one folder per version.</summary>
    public static string StagingDirectory => Path.Combine(UpdateDirectory, StagingDirectoryName);

    /// <summary>Records the last update check (ms since the epoch) where the support report reads it.</summary>
    public static void WriteLastCheckMs(long ms) => GlobalSettings.SetLastUpdateCheckTimeMs(ms);

    public static long ReadLastCheckMs() => GlobalSettings.GetLastUpdateCheckTimeMs();

    /// <summary>True while a request for exactly this version waits for the service.</summary>
    public static bool IsRequestPending(string version)
        => string.Equals(ReadPendingRequest()?.Version, version, StringComparison.Ordinal);

    public static UpdateRequest? ReadPendingRequest() => ReadJson<UpdateRequest>(RequestPath);

    public static UpdateResult? ReadResult() => ReadJson<UpdateResult>(ResultPath);

    public static void DeleteResult()
    {
        try { File.Delete(ResultPath); }
        catch (Exception ex) { AppLogger.Warning($"UpdateHandoff: could not delete {ResultPath}: {ex.Message}"); }
    }

    /// <summary>
    /// Copies the signature-checked download to <c>StagingDirectory/&lt;version&gt;/</c> and then writes
    /// the request with its size and SHA-256, so the service never sees a request without its file.
    /// </summary>
    public static void Stage(string path, string version, string signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
            throw new ArgumentException("an update without a download signature is not staged", nameof(signature));

        var fileName = Path.GetFileName(path);
        var dir = Path.Combine(StagingDirectory, version);
        Directory.CreateDirectory(dir);
        var staged = Path.Combine(dir, fileName);
        File.Copy(path, staged, overwrite: true);

        string sha256 = Sha256Of(staged);
        var request = new UpdateRequest(version, fileName, new FileInfo(staged).Length, sha256,
            DateTime.UtcNow.ToString("O"), Environment.UserDomainName + "\\" + Environment.UserName);
        WriteJson(RequestPath, request);
        AppLogger.Info($"UpdateHandoff: staged v{version} {staged} ({request.Size} bytes, sha256 {sha256})");
    }
}
