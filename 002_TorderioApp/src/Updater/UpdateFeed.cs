using System;
using System.IO;
using System.Runtime.InteropServices;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Updater;

/// <summary>
/// Where the auto-updater looks for releases, and the public key the downloads are verified against.
/// </summary>
public static class UpdateFeed
{
    /// <summary>Ed25519 public key (base64).</summary>
    public const string Ed25519PublicKey = "AJQIAWq3xGAp5aAMd+XsPk1u3wz92FKwbjIgdeeTmdg=";

    /// <summary>Feed host prefix.</summary>
    public const string FeedHost = "https://windows.updates.example";

    /// <summary>Channel path segment under the domain.</summary>
    public const string ChannelSegment = "prod";

    /// <summary>
    /// Brand folder: the lowercase product slug. Lowercased at use so the brand's display-case
    /// <c>ShortName</c> can never produce a wrong-case URL.
    /// </summary>
    public static string BrandSlug => BrandSettings.ShortName.ToLowerInvariant();

    /// <summary>
    /// Arch folder for the feed tree: ARM64 installs read <c>/arm64</c>, x64 keeps the bare path.
    /// Keys off the OS architecture, so an x64 build running under emulation still follows the right
    /// tree.
    /// </summary>
    public static string ArchSegment =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "/arm64" : "";

    /// <summary>
    /// Active appcast URL, computed fresh on every call so an override change takes effect on the next
    /// check without a restart.
    ///
    /// Production installs read <see cref="DefaultAppcastUrl"/>; the override env var/file applies only
    /// in a dev-stage build, so a stray override can't redirect a production install.
    /// </summary>
    public static string AppcastUrl
    {
        get
        {
            // Env var > override file > channel default.
            if (BrandSettings.IsDevStage)
            {
                // Only read in dev-stage builds. Precedence is: non-blank env var, then non-blank
                // override file, then the default.
                var env = Environment.GetEnvironmentVariable("NC_APPCAST_URL");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim();
                try
                {
                    if (File.Exists(OverrideFilePath))
                    {
                        var text = File.ReadAllText(OverrideFilePath).Trim();
                        if (!string.IsNullOrWhiteSpace(text))
                            return text;
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable override file falls back to the default URL instead of failing
                    // the check.
                    AppLogger.Warning($"UpdateFeed: could not read {OverrideFilePath}: {ex.Message}");
                }
            }

            return DefaultAppcastUrl;
        }
    }

    /// <summary>
    /// Official-stage appcast: <c>{host}/{brand}/{channel}[/arm64]/appcast.xml</c>. x64 is the bare path
    /// (no /x64 folder) and a native ARM64 install reads the /arm64 sibling.
    /// </summary>
    public static string DefaultAppcastUrl =>
        $"{FeedHost}/{BrandSlug}/{ChannelSegment}{ArchSegment}/appcast.xml";

    /// <summary>
    /// Override file for dev-stage feed selection, under the ProgramData directory. The environment
    /// variable <c>NC_APPCAST_URL</c> still wins. A production install ignores it. Delete the file to
    /// go back to the default.
    /// </summary>
    public static string OverrideFilePath =>
        Path.Combine(BrandSettings.ProgramDataDirectory, "appcast-url.override");
}
