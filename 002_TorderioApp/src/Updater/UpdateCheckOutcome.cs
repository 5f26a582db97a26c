namespace Torderio.App.Updater;

/// <summary>
/// Result of a single background update check. Only Staged means a new build is waiting; UpToDate,
/// AlreadyStaged, RecentlyFailed and Busy leave things unchanged without counting as errors.
/// </summary>
public enum UpdateCheckOutcome
{
    /// <summary>The feed has nothing newer than the version already running.</summary>
    UpToDate,
    /// <summary>A newer build was found and is now staged.</summary>
    Staged,
    /// <summary>The feed offers a new build but one is already staged.</summary>
    AlreadyStaged,
    /// <summary>A recent check already tried this version and failed.</summary>
    RecentlyFailed,
    /// <summary>The update is offered but could not be completed this launch. The previous build stays in place.</summary>
    CouldNotDetermine,
    /// <summary>The update could not be downloaded or applied.</summary>
    DownloadFailed,
    /// <summary>Another check is already in flight; this check was skipped.</summary>
    Busy,
}
