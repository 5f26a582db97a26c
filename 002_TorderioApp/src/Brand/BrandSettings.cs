namespace Torderio.App.Brand;

/// <summary>
/// Product identity, folders and links. Dev stage (a Debug build) lets
/// <c>NC_PROGRAMDATA_DIR</c>, <c>NC_LOCALAPPDATA_DIR</c> and <c>NC_DEV_PROFILE_DIR</c> move the
/// folders, read the way <see cref="Updater.UpdateFeed"/> reads its feed override; a production
/// install (a Release build) ignores them.
/// </summary>
public static class BrandSettings
{
    public const string Name = "Torderio";
    public const string DisplayName = "Torderio";
    public const string ShortName = "Torderio";
    public const string FirstWord = "Torderio";
    public const string Domain = "torderio.example";
    public const string ServiceName = "TorderioService";

    public const string SupportEmail = "support@" + Domain;
    public const string SupportUrl = "https://" + Domain + "/support";
    public const string PrivacyPolicyUrl = "https://www.vendor.example/policies/privacy-policy";
    public const string TermsOfUseUrl = "https://www.vendor.example/policies/terms-of-use";
    public const string WebAppUrl = "https://app." + Domain;
    public const string WebAppAccountUrl = WebAppUrl + "/account";
    public const string WebAppSignUpUrl = WebAppUrl + "/signup";

    private static readonly System.Version AssemblyVersion =
        typeof(BrandSettings).Assembly.GetName().Version ?? new System.Version(1, 0, 0, 0);

    public static string Version => AssemblyVersion.ToString(3);
    public static string VersionDisplay => AssemblyVersion.ToString(3);
    public static string BuildNumber => Math.Max(AssemblyVersion.Revision, 0).ToString();

    /// <summary>Decided when the program is built: a Debug build is dev stage, a Release build is production.</summary>
    public static bool IsDevStage =>
#if DEBUG
        true;
#else
        false;
#endif

    public static string InstallDirectory => AppContext.BaseDirectory;
    public static string ServiceExePath => Path.Combine(InstallDirectory, "Torderio.Service.exe");

    public static string ProgramDataDirectory => DevOverride("NC_PROGRAMDATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);

    public static string LocalAppDataDirectory => DevOverride("NC_LOCALAPPDATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

    /// <summary>Non-null only in dev runs: isolates settings.json, e2ee.dat and the rating cache.</summary>
    public static string? DevProfileDirectory => DevOverride("NC_DEV_PROFILE_DIR");

    public static string DetectorCursorDirectory => Path.Combine(ProgramDataDirectory, "detectors");

    /// <summary>Machine-wide, so other Windows accounts see a registration in progress.</summary>
    public static string RegistrationPendingMarkerPath => Path.Combine(ProgramDataDirectory, "registration-pending.json");

    /// <summary>True only when running from the installed layout: under Program Files, beside the service.</summary>
    public static bool LooksLikeInstalledTree()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return programFiles.Length > 0
            && InstallDirectory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)
            && File.Exists(ServiceExePath);
    }

    private static string? DevOverride(string variable)
    {
        if (!IsDevStage) return null;
        var value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
