// Stand-in for the NetSparkleUpdater package's SparkleUpdater. No registry here serves the package, so
// this small replacement does what Torderio's AppUpdater asks of it, written from AppUpdater's calls:
// read the appcast (AppCast.cs), offer the releases newer than the running version, download one into
// TmpDownloadFilePath and check its Ed25519 signature (Ed25519Checker.cs), reporting each stage
// through the events. It never runs an installer, relaunches or kills a process: the settings for
// those (UserInteractionMode, RelaunchAfterUpdate, ShouldKillParentProcessWhenStartingInstaller) are
// kept only, and a host's NextAction changes nothing here; the host installs what it is handed.
using System.Net.Http;
using System.Xml;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public sealed class SparkleUpdater : IDisposable
{
    private readonly ISignatureVerifier _verifier;
    private readonly HttpClient _http = new();
    // Cancelled by Dispose: ends a download in flight (DownloadCanceled).
    private readonly CancellationTokenSource _disposing = new();

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        AppCastUrl = appcastUrl;
        _verifier = signatureVerifier;
    }

    public string AppCastUrl { get; set; }

    public UserInteractionMode UserInteractionMode { get; set; }

    public bool RelaunchAfterUpdate { get; set; }

    public bool ShouldKillParentProcessWhenStartingInstaller { get; set; }

    /// <summary>The download keeps the URL's file name; the app turns the server's name off.</summary>
    public bool CheckServerFileName { get; set; }

    /// <summary>Folder downloads are written to; the system's temporary folder when null.</summary>
    public string? TmpDownloadFilePath { get; set; }

    public ILogger? LogWriter { get; set; }

    /// <summary>The running version and the updater's state; must be set before a check.</summary>
    public Configuration? Configuration { get; set; }

    /// <summary>Raised by a check that finds a newer release, before it returns.</summary>
    public event EventHandler<UpdateDetectedEventArgs>? UpdateDetected;

    public event DownloadEventHandler? DownloadStarted;

    /// <summary>The download is complete and its signature valid.</summary>
    public event DownloadEventHandler? DownloadFinished;

    public event DownloadEventHandler? DownloadCanceled;

    /// <summary>The download's size or signature is wrong, or it has no signature; the file is deleted.</summary>
    public event DownloadEventHandler? DownloadedFileIsCorrupt;

    /// <summary>The signature could not be checked (e.g. not base64); the file is deleted.</summary>
    public event DownloadEventHandler? DownloadedFileThrewWhileCheckingSignature;

    public event DownloadErrorEventHandler? DownloadHadError;

    /// <summary>
    /// Reads the appcast and compares its releases with <see cref="Configuration.InstalledVersion"/>,
    /// without any UI. <paramref name="ignoreSkippedVersions"/> has no effect: nothing is skipped here.
    /// An appcast that cannot be fetched or read gives <see cref="UpdateStatus.CouldNotDetermine"/>.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        var configuration = Configuration ?? throw new InvalidOperationException("no Configuration set");
        var installed = Version.Parse(configuration.InstalledVersion);
        List<AppCastItem> items;
        try
        {
            var xml = await _http.GetStringAsync(AppCastUrl, _disposing.Token).ConfigureAwait(false);
            items = AppCast.Parse(xml, new Uri(AppCastUrl));
        }
        catch (Exception ex) when (ex is HttpRequestException or XmlException or FormatException or TaskCanceledException)
        {
            Log("could not read the appcast {0}: {1}", AppCastUrl, ex.Message);
            return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
        }
        var updates = items.Where(i => Version.TryParse(i.Version, out var version) && version > installed).ToList();
        Log("appcast {0}: {1} release(s), {2} newer than {3}", AppCastUrl, items.Count, updates.Count, installed);
        if (updates.Count == 0)
        {
            return new UpdateInfo(UpdateStatus.UpdateNotAvailable, updates);
        }
        UpdateDetected?.Invoke(this, new UpdateDetectedEventArgs());
        return new UpdateInfo(UpdateStatus.UpdateAvailable, updates);
    }

    /// <summary>
    /// Starts downloading <paramref name="item"/> in the background and returns; the outcome comes as
    /// one of the download events.
    /// </summary>
    public Task InitAndBeginDownload(AppCastItem item)
    {
        var url = new Uri(item.DownloadLink ?? throw new ArgumentException("the release has no download link", nameof(item)));
        _ = Task.Run(() => DownloadAsync(item, url, _disposing.Token));
        return Task.CompletedTask;
    }

    private async Task DownloadAsync(AppCastItem item, Uri url, CancellationToken ct)
    {
        var directory = TmpDownloadFilePath ?? Path.GetTempPath();
        var path = Path.Combine(directory, FileName(Uri.UnescapeDataString(url.AbsolutePath)));
        try
        {
            Directory.CreateDirectory(directory);
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            DownloadStarted?.Invoke(item, path);
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(path);
            DownloadCanceled?.Invoke(item, path);
            return;
        }
        catch (Exception ex)
        {
            Log("download of {0} failed: {1}", url, ex.Message);
            TryDelete(path);
            DownloadHadError?.Invoke(item, path, ex);
            return;
        }

        bool valid;
        try
        {
            var size = new FileInfo(path).Length;
            valid = (item.Length <= 0 || size == item.Length) && _verifier.VerifySignatureOfFile(item.DownloadSignature, path);
            Log("download {0}: {1} bytes, signature {2}", path, size, valid ? "valid" : "NOT valid");
        }
        catch (Exception ex)
        {
            Log("checking the signature of {0} threw: {1}", path, ex.Message);
            TryDelete(path);
            DownloadedFileThrewWhileCheckingSignature?.Invoke(item, path);
            return;
        }
        if (!valid)
        {
            TryDelete(path);
            DownloadedFileIsCorrupt?.Invoke(item, path);
            return;
        }
        DownloadFinished?.Invoke(item, path);
    }

    // The last segment only, so neither the URL nor the server can write outside the folder.
    private static string FileName(string name)
        => Path.GetFileName(name) is { Length: > 0 } last ? last : "update.download";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Log(string message, params object[] arguments) => LogWriter?.PrintMessage(message, arguments);

    public void Dispose()
    {
        _disposing.Cancel();
        _http.Dispose();
    }
}
