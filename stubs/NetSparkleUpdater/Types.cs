// Stand-in for the NetSparkleUpdater package (see SparkleUpdater.cs): the small types the app's
// AppUpdater uses, in the package's namespaces.
namespace NetSparkleUpdater
{
    /// <summary>One release in the appcast.</summary>
    public sealed class AppCastItem
    {
        public string? Version { get; init; }

        /// <summary>Absolute download URL (a relative one in the appcast is resolved against the appcast's).</summary>
        public string? DownloadLink { get; init; }

        /// <summary>Base64 Ed25519 signature of the download.</summary>
        public string? DownloadSignature { get; init; }

        /// <summary>Size of the download in bytes; 0 when the appcast gives none.</summary>
        public long Length { get; init; }
    }

    /// <summary>What a check found: the releases newer than the running version, in the appcast's order.</summary>
    public sealed record UpdateInfo(Enums.UpdateStatus Status, List<AppCastItem> Updates);
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        /// <summary>The newest release is one the user chose to skip (this stand-in keeps no skip list).</summary>
        UserSkipped,
        /// <summary>The appcast could not be fetched or read.</summary>
        CouldNotDetermine,
    }

    /// <summary>The app's mode: download and hand over; this stand-in runs no installer in any mode.</summary>
    public enum UserInteractionMode
    {
        DownloadAndInstall,
    }

    /// <summary>Downloads must carry a valid signature; the appcast itself is not signed.</summary>
    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads,
    }

    /// <summary>A host's answer to <c>UpdateDetected</c>.</summary>
    public enum NextUpdateAction
    {
        ProhibitUpdate,
    }
}

namespace NetSparkleUpdater.Events
{
    public sealed class UpdateDetectedEventArgs : EventArgs
    {
        /// <summary>Set to <see cref="Enums.NextUpdateAction.ProhibitUpdate"/> to keep the updater's own flow out.</summary>
        public Enums.NextUpdateAction NextAction { get; set; }
    }

    /// <summary>A download's stage: the release and the path it is (or was) written to.</summary>
    public delegate void DownloadEventHandler(AppCastItem item, string path);

    public delegate void DownloadErrorEventHandler(AppCastItem item, string path, Exception exception);
}

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Receives the updater's log lines ({0}-style format strings).</summary>
    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    /// <summary>The running program's metadata; <see cref="AssemblyVersion"/> is what releases are compared with.</summary>
    public interface IAssemblyAccessor
    {
        string? AssemblyVersion { get; }
    }

    /// <summary>Checks a downloaded file against the signature the appcast gives for it.</summary>
    public interface ISignatureVerifier
    {
        /// <summary>True only when <paramref name="signature"/> is a valid signature of the file.</summary>
        bool VerifySignatureOfFile(string? signature, string path);
    }
}
