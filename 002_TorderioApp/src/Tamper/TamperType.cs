/*
 * Models each kind of tamper event as a nested sealed record deriving from one abstract record, so
 * callers can switch on the concrete type and still read a uniform Kind, Title and Message. Kind
 * is a fixed camelCase key for each case. Title and Message are recomputed on every read from the
 * brand display name, a support address built from the brand domain, and whatever data the case
 * carries. Cases with positional parameters get record value equality over those parameters, and
 * MissingProgramFiles replaces that with a comparison of list contents.
 */
using Torderio.App.Utils;

namespace Torderio.App.Tamper;

/// <summary>
/// Abstract base for every tamper case. Each nested case overrides all three members, and none of
/// them stores text, so the output always reflects current brand settings.
/// </summary>
public abstract record TamperType
{
    /// <summary>
    /// Machine-readable key. Each case returns its own distinct literal, separate from the
    /// human-facing Title.
    /// </summary>
    public abstract String Kind { get; }
    public abstract String Title { get; }
    public abstract String Message { get; }

    /// <summary>
    /// Read from BrandSettings on each access rather than cached, so every message picks up the
    /// current display name.
    /// </summary>
    private static String BrandName => Torderio.App.Brand.BrandSettings.DisplayName;
    /// <summary>
    /// Built from the brand domain at read time, so it follows any change to BrandSettings.Domain.
    /// </summary>
    private static String SupportAddress => "support@" + Torderio.App.Brand.BrandSettings.Domain;

    public sealed record ScreenshotAccessDenied : TamperType
    {
        public override String Kind => "screenshotAccessDenied";
        public override String Title => "App Permissions Revoked";

        /// <summary>
        /// The timestamp comes from TrustedTime.Now when Message is read, not when the revocation
        /// happened. Reading Message twice gives two different times, formatted in round-trip ("O")
        /// form.
        /// </summary>
        public override String Message =>
            $"At {TrustedTime.Now:O} the screen recording permission was revoked. " +
            $"Something could be blocking {BrandName}'s ability to capture a screenshot. " +
            $"If you just logged out, or the device is idle, or an Admin prompt is asking for permission to run a program " +
            $"this could be issue. Otherwise if you see this repeatedly, software might be installed to block {BrandName}'s " +
            $"ability to capture. Ask the user of this device if they installed anything if that's the case.";
    }

    /// <summary>
    /// Count and Since take part in record equality. Two SafeMode values with the same Since but
    /// counts 2 and 3 compare unequal.
    /// </summary>
    public sealed record SafeMode(Int32 Count, DateTime Since) : TamperType
    {
        public override String Kind => "safeMode";
        public override String Title => "Safe Mode Detected";

        /// <summary>
        /// With the "O" format, DateTime.Kind shapes the output: a Utc value ends in Z, a Local
        /// value carries an offset, and an Unspecified value has neither.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected that Safe mode was used {Count} times since {Since:O}. " +
            $"{BrandName} is not able to monitor safe mode. This may be an effort to bypass {BrandName}.";
    }

    public sealed record ClockSkew : TamperType
    {
        public override String Kind => "clockSkew";
        public override String Title => "Clock Skew Detected";

        public override String Message =>
            $"The clock on your PC has deviated from the actual time, this can result in communications " +
            $"issues with the {BrandName} server. This could be the result of an attempt to bypass {BrandName}.";
    }

    public sealed record Shutdown : TamperType
    {
        public override String Kind => "shutdown";
        public override String Title => BrandName + " Shutdown";
        public override String Message => BrandName + " has been shut down.";
    }

    /// <summary>
    /// Reason has no effect on the wording itself. It only selects which Title and Message variant
    /// is produced, through IsUnreadable.
    /// </summary>
    public sealed record SharedSettingsFileTamper(String Reason) : TamperType
    {
        public override String Kind => "sharedSettingsFileTamper";

        /// <summary>
        /// Title and Message both test IsUnreadable, so the heading and the body always describe
        /// the same variant.
        /// </summary>
        public override String Title => IsUnreadable ? "Settings File Unreadable" : "Settings File Modified";

        public override String Message =>
            IsUnreadable
                ? $"Important settings for {BrandName} are no longer readable. This could be an attempt to bypass {BrandName} monitoring. " +
                  $"If you experience any disruption in service, delete the device from your " +
                  $"account and add it once again to regenerate the settings. Please contact {SupportAddress} for help."
                : $"Important settings for {BrandName} have been modified outside of the application. This could be " +
                  $"an attempt to bypass {BrandName} monitoring. If you experience any disruption in service, delete the device from your " +
                  $"account and add it once again to regenerate the settings. Please contact {SupportAddress} for help.";

        /// <summary>
        /// Case-insensitive substring checks on Reason, so Reason must not be null. For example,
        /// "Failed to parse settings" matches "parse" and yields the unreadable wording, while
        /// "Checksum mismatch" matches nothing and yields the modified wording. A reason containing
        /// "deleted" also counts as unreadable. Both "CouldNotLoad" and "could not load" are listed
        /// because the spaced form cannot match the camel-case one.
        /// </summary>
        private bool IsUnreadable =>
            Reason.Contains("unread", StringComparison.OrdinalIgnoreCase) ||
            Reason.Contains("decod", StringComparison.OrdinalIgnoreCase) ||
            Reason.Contains("parse", StringComparison.OrdinalIgnoreCase) ||
            Reason.Contains("deleted", StringComparison.OrdinalIgnoreCase) ||
            Reason.Contains("CouldNotLoad", StringComparison.OrdinalIgnoreCase) ||
            Reason.Contains("could not load", StringComparison.OrdinalIgnoreCase);
    }

    public sealed record Uninstall : TamperType
    {
        public override String Kind => "uninstall";
        public override String Title => BrandName + " Uninstalled";
        /// <summary>
        /// Same timing rule as ScreenshotAccessDenied: the time shown is when Message is read,
        /// taken from TrustedTime.Now.
        /// </summary>
        public override String Message => $"At {TrustedTime.Now:O} {BrandName} has been uninstalled from this device.";
    }

    public sealed record RepeatedKillAttempts : TamperType
    {
        public override String Kind => "repeatedKillAttempts";
        public override String Title => "App Repeatedly Closed";

        public override String Message =>
            $"{BrandName} detected that the user has made repeated attempts to kill {BrandName}. This is possibly " +
            $"an attempt to disable or circumvent {BrandName}'s controls.";
    }

    public sealed record DateOrTimeChanged : TamperType
    {
        public override String Kind => "dateOrTimeChanged";
        public override String Title => "Date or Time Changed";

        public override String Message => "The user has manually set the date or time in a possible attempt to bypass " +
                                          $"{BrandName}'s controls.";
    }

    /// <summary>
    /// The default record equality would compare the Files list by reference. The overrides below
    /// compare its contents instead, so two instances built from separate but identical lists are
    /// equal.
    /// </summary>
    public sealed record MissingProgramFiles(IReadOnlyList<String> Files) : TamperType
    {
        /// <summary>
        /// Order-sensitive comparison: ["a.dll", "b.dll"] and ["b.dll", "a.dll"] are unequal. Both
        /// Files lists must be non-null because SequenceEqual enumerates them.
        /// </summary>
        public bool Equals(MissingProgramFiles? other) =>
            other is not null && Files.SequenceEqual(other.Files);

        /// <summary>
        /// The hash is built from the same elements in the same order that Equals compares. Any two
        /// instances that are equal therefore produce the same hash, which keeps them consistent as
        /// dictionary or set keys.
        /// </summary>
        public override Int32 GetHashCode()
        {
            var hash = new HashCode();
            foreach (var f in Files) hash.Add(f);
            return hash.ToHashCode();
        }

        public override String Kind => "missingProgramFiles";
        public override String Title => "Program Files Missing";

        /// <summary>
        /// The file names are joined with ", ". An empty Files list leaves nothing between the
        /// colon and the period.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected that required program files are missing: {String.Join(", ", Files)}. " +
            $"Files have been deleted from inside the app, possibly in an attempt to bypass {BrandName} " +
            $"monitoring. To restore functionality, reinstall {BrandName}. Contact {SupportAddress} for help.";
    }

    public sealed record ProgramFileModified(String File) : TamperType
    {
        public override String Kind => "programFileModified";
        public override String Title => "Program File Modified";

        /// <summary>
        /// File is inserted as given, with no quoting, so a path containing spaces reads as part of
        /// the sentence.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected that {File} inside the app was modified. This file is not expected to change " +
            $"at runtime and may have been edited to bypass {BrandName} monitoring. To restore functionality, " +
            $"reinstall {BrandName}. Contact {SupportAddress} for help.";
    }

    public sealed record AutolaunchDisabled : TamperType
    {
        public override String Kind => "autolaunchDisabled";
        public override String Title => "Auto-Launch Disabled";

        public override String Message =>
            $"Auto-Launch of {BrandName} has been disabled. This could be an attempt to bypass {BrandName} " +
            $"monitoring. To restore the auto-launch functionality, open the {BrandName} dashboard and under " +
            $"Actions, click Enable Auto-Launch. To prevent this setting from being disabled, enable the Block " +
            $"Tamper setting in your account settings.";
    }

    public sealed record StartedAbnormally : TamperType
    {
        public override String Kind => "startedAbnormally";
        public override String Title => "App Started Abnormally";

        public override String Message =>
            $"{BrandName} recorded an abnormal start. The app is configured with auto-launch, but it was started " +
            $"by a user instead. This means that {BrandName} was not running for an unknown amount of time, " +
            $"possibly due to an attempt to bypass {BrandName}. Please contact {SupportAddress} with questions.";
    }

    public sealed record EventLogCleared : TamperType
    {
        public override String Kind => "eventLogCleared";
        public override String Title => "Event Log Cleared";

        public override String Message =>
            $"The Windows Event Log was cleared. {BrandName} relies on the event log for tamper detection, " +
            $"so clearing it is a common precursor to bypass attempts. Contact {SupportAddress} for help.";
    }

    public sealed record MissingAutoLaunchService : TamperType
    {
        public override String Kind => "missingAutoLaunchService";
        public override String Title => "Auto-Launch Service Missing";

        public override String Message =>
            $"The service responsible for maintaining {BrandName} is missing or stopped. Please contact {SupportAddress} for help. This is possibly an attempt to bypass {BrandName}.";
    }

    public sealed record ServiceConfigChanged(String What) : TamperType
    {
        public override String Kind => "serviceConfigChanged";
        public override String Title => "Auto-Launch Configuration Modified";

        /// <summary>
        /// What is shown inside parentheses exactly as the detector supplied it.
        /// </summary>
        public override String Message =>
            $"{BrandName} discovered the configuration responsible for launching {BrandName} was changed ({What}). " +
            $"Please contact {SupportAddress} for help. This could be an attempt to bypass {BrandName} monitoring.";
    }

    public sealed record DisplayAffinityDetected(String ProcessName) : TamperType
    {
        public override String Kind => "displayAffinityDetected";
        public override String Title => "Screen Capture Blocked";

        /// <summary>
        /// ProcessName appears as passed in. This case reports a capture-excluding window, while
        /// BadProcessDetected reports a known process.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected a window owned by {ProcessName} that has set display affinity to exclude itself " +
            $"from screen capture. This could be an attempt to bypass {BrandName} monitoring. Contact {SupportAddress} for help.";
    }

    public sealed record BadProcessDetected(String ProcessName) : TamperType
    {
        public override String Kind => "badProcessDetected";
        public override String Title => "Capture-Blocking Software Detected";

        /// <summary>
        /// ProcessName is inserted verbatim. Unlike DisplayAffinityDetected, this message asserts
        /// the software is known to interfere.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected {ProcessName} running on this device. This software is known to interfere with {BrandName}'s ability to capture screens. Contact {SupportAddress} for help.";
    }

    public sealed record RegistryTamper(String Path) : TamperType
    {
        public override String Kind => "registryTamper";
        public override String Title => "Registry Modified";

        /// <summary>
        /// Path is printed as given, so the message shows whatever registry path format the
        /// detector used.
        /// </summary>
        public override String Message =>
            $"{BrandName} detected an unexpected change at registry path {Path}. This is sometimes used to disable " +
            $"or interfere with {BrandName}'s monitoring. Contact {SupportAddress} for help.";
    }

}
