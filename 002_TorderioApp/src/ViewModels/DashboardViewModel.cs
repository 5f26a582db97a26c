using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.E2EE;
using Torderio.App.KeepAlive;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Tamper;
using Torderio.App.Updater;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using Windows.Foundation;
using Launcher = Windows.System.Launcher;

namespace Torderio.App.ViewModels;

/// <summary>
/// View‑model for the "Dashboard" (status) screen.
///
/// Responsibilities:
///   - Refresh the metric counts (screenshots, events, …) on a timer.
///   - Probe permission state (display affinity, background execution).
///   - Determine the high‑level <see cref="AppMode"/> that drives the colour
///     of the status banner at the top of the screen.
///   - Surface actions: Open web portal, refresh device settings, toggle
///     auto‑launch, toggle auto‑update checking.
///
/// Results of background work are marshalled back onto the dispatcher queue
/// before touching observable properties (which the WinUI bindings observe).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public sealed partial class DashboardViewModel : ObservableObject, IDisposable
{
    // ------------------------------------------------------------------
    // Metric counts
    // ------------------------------------------------------------------
    [ObservableProperty] private int _totalScreenshots;
    [ObservableProperty] private int _highRiskScreenshots;
    [ObservableProperty] private int _totalEvents;
    [ObservableProperty] private int _highRiskEvents;
    [ObservableProperty] private int _websitesVisited;
    [ObservableProperty] private int _appsUsed;
    [ObservableProperty] private int _tamperAlerts;

    // ------------------------------------------------------------------
    // Mode
    // ------------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel), nameof(ModeGlyph), nameof(ModeTip), nameof(ModeBrush), nameof(ShowAutoLaunchWarning))]
    private AppMode _mode = AppMode.Normal;

    /// <summary>Banner headline for the current mode.</summary>
    public string ModeLabel => Mode switch
    {
        AppMode.OfflineMode => "Running in Offline Mode (No Network, Missing Permissions, or a Web Filter is Blocking Access)",
        AppMode.DebugMode => "Running in Debug Mode",
        AppMode.Normal => "Capturing Screenshots",
        AppMode.Error => "Not Running as Expected",
        AppMode.MonitoringDisabled => "Monitoring Disabled",
        AppMode.SubscriptionExpired => "Subscription Expired",
        AppMode.DeviceRemovedFromAccount => "Device Removed from Account",
        _ => "",
    };

    /// <summary>Segoe Fluent Icons glyph for the current mode.</summary>
    public string ModeGlyph => Mode switch
    {
        AppMode.OfflineMode => "\uEB55",
        AppMode.DebugMode => "\uEBE8",
        AppMode.Normal => "\uF13E",
        AppMode.Error => "\uE7BA",
        AppMode.MonitoringDisabled => "\uED1A",
        AppMode.SubscriptionExpired => "\uE8C7",
        AppMode.DeviceRemovedFromAccount => "\uE8F8",
        _ => "\uE946",
    };

    /// <summary>Explanatory line shown under the banner headline.</summary>
    public string ModeTip => Mode switch
    {
        AppMode.OfflineMode => $"You are not connected to a network, but {BrandSettings.DisplayName} is still capturing screenshots that will be uploaded when connectivity is restored.",
        AppMode.DebugMode => "This mode produces extra detailed information for developers and users that are experiencing unexpected behavior.",
        AppMode.Normal => "Running as expected!",
        AppMode.Error => $"{BrandSettings.DisplayName} is not running as expected. This could be due to missing permissions, a stopped service, or other issue. Check the Logs tab or contact support.",
        AppMode.MonitoringDisabled => "Online account settings have disabled the ability to capture screenshots on this device.",
        AppMode.SubscriptionExpired => $"Your subscription has expired and screenshot monitoring has been paused. Renew your subscription in your {BrandSettings.DisplayName} account online, then click \"Refresh Device Settings\" below to resume monitoring.",
        AppMode.DeviceRemovedFromAccount => $"This device has been removed from your {BrandSettings.DisplayName} account and monitoring has been stopped. Please uninstall {BrandSettings.DisplayName} using Windows Add or Remove Programs.",
        _ => "",
    };

    /// <summary>Banner background colour for the current mode.</summary>
    public Brush ModeBrush => new SolidColorBrush(Mode switch
    {
        AppMode.OfflineMode => Windows.UI.Color.FromArgb(255, 0, 120, 212),
        AppMode.DebugMode => Windows.UI.Color.FromArgb(255, 136, 55, 184),
        AppMode.Normal => Windows.UI.Color.FromArgb(255, 16, 136, 16),
        AppMode.Error => Windows.UI.Color.FromArgb(255, 196, 43, 28),
        AppMode.MonitoringDisabled => Windows.UI.Color.FromArgb(255, 202, 91, 0),
        AppMode.SubscriptionExpired => Windows.UI.Color.FromArgb(255, 196, 43, 28),
        AppMode.DeviceRemovedFromAccount => Windows.UI.Color.FromArgb(255, 196, 43, 28),
        _ => Windows.UI.Color.FromArgb(255, 96, 96, 96),
    });

    /// <summary>True when auto-launch is off and the device is still part of the account.</summary>
    public bool ShowAutoLaunchWarning => !AutolaunchEnabled && Mode != AppMode.DeviceRemovedFromAccount;

    /// <summary>Text of the auto-launch warning.</summary>
    public string AutoLaunchWarningMessage =>
        $"{BrandSettings.DisplayName} won't restart automatically and will stop monitoring after you restart your PC.";

    // ------------------------------------------------------------------
    // Permissions (windowed on the Dashboard)
    // ------------------------------------------------------------------
    [ObservableProperty] private PermissionStatus _displayAffinityStatus = PermissionStatus.Pending;
    [ObservableProperty] private PermissionStatus _backgroundExecutionStatus = PermissionStatus.Pending;

    // ------------------------------------------------------------------
    // Action feedback
    // ------------------------------------------------------------------
    /// <summary>
    /// Short message line for the most recent user action (refresh, etc.).
    /// Hidden again after 5 s.
    /// </summary>
    [ObservableProperty] private string _actionMessage = "";
    [ObservableProperty] private bool _actionMessageVisible;
    /// <summary>Drives the message's InfoBar severity: error (red) when true, instructional otherwise.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ActionMessageSeverity))] private bool _actionMessageIsError;

    /// <summary>InfoBar severity for the last action message. Exposed so XAML can bind with a trigger-free OneWay binding.</summary>
    public Microsoft.UI.Xaml.Controls.InfoBarSeverity ActionMessageSeverity
        => ActionMessageIsError ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational;

    /// <summary>
    /// Auto-launch changes also re-evaluate the warning, which depends on both this flag and Mode.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowAutoLaunchWarning))] private bool _autolaunchEnabled;
    [ObservableProperty] private bool _isAutoUpdateCheckingDisabled;
    [ObservableProperty] private bool _blockTamperEnabled;

    // ------------------------------------------------------------------
    // E2EE reset status
    // ------------------------------------------------------------------
    /// <summary>True while a sealed harvest is parked as an unreadable backlog, waiting for recovery.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EncryptionResetMessage))] private bool _encryptionResetPending;

    /// <summary>True when the recovery request was declined/revoked — the account owner must approve this device again.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EncryptionResetMessage))] private bool _encryptionResetRejected;

    /// <summary>True while the one-time reset notice card is showing on the Dashboard.</summary>
    [ObservableProperty] private bool _encryptionResetNoticeVisible;

    /// <summary>Text of the one-time reset notice card.</summary>
    [ObservableProperty] private string _encryptionResetNoticeMessage = "";

    /// <summary>Reset line for the Dashboard banner: declined status when rejected, recovery status otherwise.</summary>
    public string EncryptionResetMessage =>
        EncryptionResetRejected
            ? "The account owner declined this device's request to rejoin. Screenshots and events are kept on this PC but not uploaded. " +
              "Ask the owner to approve it again from their online account (Account page → Share encryption keys), then click Check now."
            : "The account owner reset its encryption. This device rejoins on its own within about 15 minutes; if it does not, the owner " +
              "approves it again from their online account (Account page → Share encryption keys). Screenshots and events are kept " +
              "on this PC and upload once it has rejoined.";

    /// <summary>Closing the notice card dismisses the reset notice for good.</summary>
    partial void OnEncryptionResetNoticeVisibleChanged(bool value)
    {
        // Dismiss only when the manager still shows the notice. A user closing the card reaches
        // this branch, but a refresh that mirrors an already-dismissed notice does not.
        if (!value && E2EEManager.Shared.ResetNoticeVisible)
        {
            E2EEManager.Shared.DismissResetNotice();
        }
    }

    private readonly DispatcherQueue _dispatcher;
    private DispatcherQueueTimer? _refreshTimer;
    private bool _disposed;
    // Counts the flashed messages, so only the newest one's timer hides the message.
    private int _flashCount;
    /// <summary>
    /// At this interval, counts and mode lag real changes by at most about 5 s while the page is
    /// loaded.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    public DashboardViewModel()
    {
        // This must be constructed on a UI thread. Every TryEnqueue below goes through this queue,
        // and GetForCurrentThread gives no queue on a thread without a dispatcher.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        AutolaunchEnabled = ServiceLauncher.IsAutoLaunchEnabled();
        IsAutoUpdateCheckingDisabled = GlobalSettings.GetIsAutoUpdateCheckingDisabled();
        BlockTamperEnabled = GlobalSettings.GetBlockTamper();

        // Update-check outcomes ("Checking…" / "Up to date" / error) are flashed
        // in the action message banner.
        AppUpdater.Shared.StatusChanged += OnUpdateStatus;
    }

    /// <summary>Routes the updater's status lines to the banner on the UI thread.</summary>
    private void OnUpdateStatus(UpdateStatusMessage status)
    {
        // Updater events can arrive on any thread, and FlashMessage sets bound properties, so the
        // call is queued onto the dispatcher.
        _dispatcher.TryEnqueue(() => FlashMessage(status.Message, status.IsError));
    }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    /// <summary>Starts the 5-second refresh timer. Call from the page's <c>Loaded</c> handler.</summary>
    public void Start()
    {
        // Start can be called repeatedly. A second Loaded event does not create a second timer or
        // a second Tick subscription.
        if (_refreshTimer != null) return;
        _refreshTimer = _dispatcher.CreateTimer();
        _refreshTimer.Interval = RefreshInterval;
        // CreateTimer().Tick passes the timer itself as sender, so the handler
        // must accept <DispatcherQueueTimer, object>.
        _refreshTimer.Tick += OnTimerTick;
        _refreshTimer.Start();

        // Fire one refresh immediately so the page doesn't sit blank until the first tick.
        RefreshAsync();

        // One-time notice when the launch-time update was deferred.
        if (AppUpdater.Shared.TakeStartupNotice() is { } startupNotice)
        {
            // Start runs from the page's Loaded handler on the UI thread, so the message is shown
            // directly without queuing.
            FlashMessage(startupNotice);
        }
    }

    /// <summary>Stops the refresh timer. Call from the page's <c>Unloaded</c> handler.</summary>
    public void Stop()
    {
        // Stop does nothing when no timer is running, so Dispose after Unloaded is harmless.
        if (_refreshTimer == null) return;
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnTimerTick;
        // Clearing the field lets a later Start create a fresh timer.
        _refreshTimer = null;
    }


    /// <summary>Tears down the view‑model: unsubscribes from the updater
    /// and stops the refresh timer.</summary>
    public void Dispose()
    {
        // The guard makes Dispose safe to call twice, so the updater handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        AppUpdater.Shared.StatusChanged -= OnUpdateStatus;
        Stop();
    }

    /// <summary>
    /// The returned task is already complete, because RefreshAsync does its work synchronously and
    /// queues only the property assignments.
    /// </summary>
    private void OnTimerTick(DispatcherQueueTimer sender, object args) => RefreshAsync();

    // ------------------------------------------------------------------
    // Refresh
    // ------------------------------------------------------------------

    /// <summary>
    /// Pulls the latest counts and probes permissions. Computes a single
    /// <see cref="AppMode"/> value and assigns all observable properties in a
    /// single dispatcher hop — prevents intermediate XAML re-renders during
    /// the refresh cycle.
    /// </summary>
    public Task RefreshAsync()
    {
        try
        {
            int total = MetricsCounter.GetImageCount();
            int highRisk = MetricsCounter.GetHighRiskImageCount();
            int events = MetricsCounter.GetEventCount();
            int hiRiskEvts = MetricsCounter.GetHighRiskEventCount();
            int websites = MetricsCounter.GetWebsiteVisitCount();
            int apps = MetricsCounter.GetAppsUsedCount();
            int tampers = MetricsCounter.GetTamperCount();

            (PermissionStatus display, PermissionStatus bgExec) = ProbePermissions();

            AppMode mode = DetermineMode(display, bgExec);

            bool autolaunch = ServiceLauncher.IsAutoLaunchEnabled();
            bool noAutoUpd = GlobalSettings.GetIsAutoUpdateCheckingDisabled();
            bool blockTamp = GlobalSettings.GetBlockTamper();
            bool resetPending = E2EEManager.Shared.IsResetPending;
            bool resetRejected = E2EEManager.Shared.IsResetRejected;

            // One-time reset notice: while visible it carries the reset and
            // rejoin timestamps.
            bool noticeVisible = E2EEManager.Shared.ResetNoticeVisible;
            string noticeMessage = "";
            if (noticeVisible)
            {
                // A missing timestamp drops its "on …" clause instead of printing an empty date.
                // The "g" format gives the short date and time in the current culture.
                DateTime? observed = E2EEManager.Shared.LastResetAtUtc?.ToLocalTime();
                DateTime? rejoined = E2EEManager.Shared.ResetAdoptedAtUtc?.ToLocalTime();
                noticeMessage =
                    $"The account owner reset its encryption{(observed is { } o ? $" on {o:g}" : "")}. " +
                    $"This device rejoined{(rejoined is { } r ? $" on {r:g}" : "")} and keeps uploading, sealed to the new keys. " +
                    "Screenshots and events from before the reset were permanently deleted.";
            }

            // All values are read on the calling thread and assigned in one dispatcher turn. The
            // bindings never see counts from one refresh mixed with a mode from another. When this
            // is called from a background continuation, the hop also keeps property changes on the
            // UI thread.
            _dispatcher.TryEnqueue(() =>
            {
                TotalScreenshots = total;
                HighRiskScreenshots = highRisk;
                TotalEvents = events;
                HighRiskEvents = hiRiskEvts;
                WebsitesVisited = websites;
                AppsUsed = apps;
                TamperAlerts = tampers;
                DisplayAffinityStatus = display;
                BackgroundExecutionStatus = bgExec;
                Mode = mode;
                AutolaunchEnabled = autolaunch;
                IsAutoUpdateCheckingDisabled = noAutoUpd;
                BlockTamperEnabled = blockTamp;
                EncryptionResetPending = resetPending;
                EncryptionResetRejected = resetRejected;
                // The text is written only while the notice is visible, so when the card closes it
                // keeps its last wording instead of going blank. It is also set before the
                // visibility flag, so the card never appears with stale or empty text.
                if (noticeVisible) EncryptionResetNoticeMessage = noticeMessage;
                // Setting this to false runs OnEncryptionResetNoticeVisibleChanged. Because the
                // refresh copies the manager's own flag, that handler finds the notice already
                // hidden and does not dismiss it a second time.
                EncryptionResetNoticeVisible = noticeVisible;
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"DashboardViewModel.RefreshAsync threw: {ex.Message}");
        }
        // Failures are logged and swallowed, so a single failed refresh leaves the previous values
        // on screen until the next tick 5 s later.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Picks the banner mode; the first match wins:
    ///   – a removed device, disabled monitoring, or an expired subscription ⇒
    ///     their dedicated modes
    ///   – <see cref="PermissionStatus.Denied"/> on the service ⇒ Error
    ///   – debug ⇒ DebugMode
    ///   – no network ⇒ OfflineMode
    ///   – otherwise Normal
    /// </summary>
    private static AppMode DetermineMode(PermissionStatus displayAffinity, PermissionStatus bgExec)
    {
        // Order matters, and the first match wins. Account states come before the service probe,
        // so a removed, disabled or expired device never shows Error. Error comes before DebugMode
        // and OfflineMode, so a stopped service is not hidden by the debug flag or a missing
        // network.
        if (AppManager.Shared.State == AppState.DeviceRemovedFromAccount)
            return AppMode.DeviceRemovedFromAccount;
        if (AppManager.Shared.State == AppState.MonitoringDisabled)
            return AppMode.MonitoringDisabled;
        if (AppManager.Shared.State == AppState.SubscriptionExpired)
            return AppMode.SubscriptionExpired;
        // Only Denied leads to Error. Pending, which is the value outside an installed tree or
        // after an unexpected probe failure, falls through to the later checks.
        if (bgExec == PermissionStatus.Denied)
            return AppMode.Error;
        if (GlobalSettings.GetDebug())
            return AppMode.DebugMode;
        // This checks only for a usable network interface, not whether the domain can be reached.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            return AppMode.OfflineMode;
        return AppMode.Normal;
    }

    /// <summary>
    /// Probes display-affinity (from the capture loop's latest foreign-window
    /// findings) and whether the background service is running (background
    /// execution).
    /// </summary>
    private static (PermissionStatus display, PermissionStatus bgExec) ProbePermissions()
    {
        // Truth table:
        //   findings == null          → Pending
        //   findings.Count == 0       → Granted
        //   findings.Count > 0        → Denied
        IReadOnlyList<string>? latestOffenders = Screenshot.ScreenshotTaker.LatestAffinityOffenders;
        var display = latestOffenders switch
        {
            null => PermissionStatus.Pending,
            { Count: 0 } => PermissionStatus.Granted,
            _ => PermissionStatus.Denied,
        };

        // This stays Pending unless the installed-tree check passes, so a development run is never
        // reported as a stopped service.
        var bgExec = PermissionStatus.Pending;
        // Only meaningful on an installed Windows tree.
        if (BrandSettings.LooksLikeInstalledTree())
        {
            try
            {
                using var sc = new ServiceController(BrandSettings.ServiceName);
                // StartPending counts as Granted, so a service that is still starting does not
                // briefly turn the banner to Error.
                bgExec = sc.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running
                    ? PermissionStatus.Granted : PermissionStatus.Denied;
            }
            catch (InvalidOperationException)
            {
                // ServiceController raises InvalidOperationException when the named service cannot
                // be found or opened. That case is treated as not running.
                bgExec = PermissionStatus.Denied;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"DashboardViewModel: service status probe threw: {ex.Message}");
                // Any other failure is treated as unknown rather than denied, so a passing probe
                // error does not produce the Error banner.
                bgExec = PermissionStatus.Pending;
            }
        }

        return (display, bgExec);
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    /// <summary>Opens <c>https://&lt;BrandSettings.Domain&gt;</c> in the default browser.</summary>
    [RelayCommand]
    private async Task OpenWebPortalAsync()
    {
        // The check runs before the URL is built or the browser is launched, so a removed device
        // opens nothing.
        if (BlockIfDeviceRemoved())
        {
            return;
        }

        string url = $"https://{BrandSettings.Domain}";
        try
        {
            bool launched = await Launcher.LaunchUriAsync(new Uri(url));
            if (!launched)
            {
                FlashMessage($"Couldn't open {url}.", isError: true);
                AppLogger.Warning($"OpenWebPortal: Launcher returned false for {url}");
            }
        }
        catch (Exception ex)
        {
            FlashMessage($"Couldn't open {url}: {ex.Message}", isError: true);
            AppLogger.Error($"OpenWebPortal failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes account settings immediately. Used by the dashboard "Refresh device settings" link.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDeviceSettingsAsync()
    {
        // A removed device must not refresh its settings.
        if (BlockIfDeviceRemoved()) return;
        // Sign-in and the device UUID are checked before any network call, so each failure gets
        // its own message instead of a generic exception.
        if (!CognitoSession.Shared.IsSignedIn)
        {
            FlashMessage("Not signed in — register the device first.", isError: true);
            return;
        }
        var uuid = GlobalSettings.GetDeviceUUID();
        if (string.IsNullOrEmpty(uuid))
        {
            FlashMessage("Missing device identifier.", isError: true);
            return;
        }
        try
        {
            // With ConfigureAwait(false), the code after this await may run off the UI thread.
            // That is why each following FlashMessage is queued through the dispatcher.
            var outcome = await SessionManager.Shared.RefreshAccountSettingsAsync().ConfigureAwait(false);
            if (outcome == AccountRefreshOutcome.DeviceRemoved)
            {
                _dispatcher.TryEnqueue(() =>
                    FlashMessage($"This device was removed from your account and monitoring has stopped. Please uninstall {BrandSettings.DisplayName} using Windows Add or Remove Programs.", isError: true));
                AppLogger.Warning("RefreshDeviceSettings: device removed from account");
            }
            else
            {
                _dispatcher.TryEnqueue(() => FlashMessage("Device settings refreshed.", isError: false));
                AppLogger.Info($"RefreshDeviceSettings: success");
            }
            // The dashboard is refreshed after both outcomes, so a DeviceRemoved result updates
            // the banner right away. RefreshAsync queues its own assignments, so calling it off
            // the UI thread is fine.
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An exception from RefreshAsync itself never reaches this handler, because it catches
            // its own errors. Only failures from the settings request show "Refresh failed".
            _dispatcher.TryEnqueue(() => FlashMessage($"Refresh failed: {ex.Message}", isError: true));
            AppLogger.Warning($"RefreshDeviceSettings failed: {ex}");
        }
    }

    /// <summary>
    /// Opens Windows' Add or Remove Programs settings — where the user
    /// uninstall is performed. Shown when the device has been removed from
    /// their account and monitoring has stopped.
    /// </summary>
    [RelayCommand]
    private async Task OpenAddRemoveAppsAsync()
    {
        AppLogger.Info("Opening Windows Add or Remove Programs (device removed — uninstall invited)");
        bool launched = await Launcher.LaunchUriAsync(new Uri("ms-settings:appsfeatures"));
        if (!launched)
        {
            _dispatcher.TryEnqueue(() => FlashMessage("Couldn't open Windows Settings.", isError: true));
            AppLogger.Warning("OpenAddRemoveApps: Launcher returned false for ms-settings:appsfeatures");
        }
    }

    /// <summary>
    /// Fires when a device-management action is refused because the device has
    /// been removed from the account.
    /// </summary>
    public event Action? DeviceRemovedActionBlocked;

    /// <summary>
    /// Refuses device-management actions once the device has been removed from
    /// the account. Returns <see langword="true"/> when the caller must bail.
    /// </summary>
    private bool BlockIfDeviceRemoved()
    {
        if (AppManager.Shared.State != AppState.DeviceRemovedFromAccount)
        {
            return false;
        }
        AppLogger.Info("Action blocked: device has been removed from the account");
        // Subscribers run on the dispatcher in a later turn, after the command has already
        // returned.
        _dispatcher.TryEnqueue(() => DeviceRemovedActionBlocked?.Invoke());
        return true;
    }

    /// <summary>
    /// "Check now" — asks for the wrapped keys right away, so an approved
    /// recovery lands without waiting for the next ~15-minute poll.
    /// </summary>
    [RelayCommand]
    private async Task CheckEncryptionNowAsync()
    {
        try
        {
            await E2EEManager.Shared.CheckResetNowAsync().ConfigureAwait(false);
            // These flags are read after the check has finished, so the message reflects the
            // result of this request. A not-pending state counts as approved, whatever the
            // rejected flag says.
            bool pending = E2EEManager.Shared.IsResetPending;
            bool rejected = E2EEManager.Shared.IsResetRejected;
            _dispatcher.TryEnqueue(() =>
            {
                EncryptionResetPending = pending;
                EncryptionResetRejected = rejected;
                FlashMessage(
                    !pending ? "Approved — uploads resume, sealed to the account's new keys." :
                        rejected ? "Still declined — ask the account owner to approve this device again, then check once more." :
                            "Not approved yet — approve this device from the account's online Account page (Share encryption keys), then check again.");
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"CheckEncryptionNow failed: {ex.Message}");
            _dispatcher.TryEnqueue(() => FlashMessage("Could not check right now. Please try again.", isError: true));
        }
    }

    /// <summary>Toggles Windows auto-launch.</summary>
    [RelayCommand]
    private async Task ToggleAutoLaunchAsync()
    {
        // A removed device has nothing to come back for; don't re-arm it.
        if (BlockIfDeviceRemoved()) return;
        // The current state is read from ServiceLauncher rather than from AutolaunchEnabled. A
        // binding that is up to 5 s stale therefore cannot make the toggle go the wrong way.
        bool enable = !ServiceLauncher.IsAutoLaunchEnabled();

        // Turning auto-launch OFF is a tamper action, so refuse it locally when
        // Block Tamper is on. Turning it ON is never blocked.
        if (!enable && GlobalSettings.GetBlockTamper())
        {
            FlashMessage("Auto-launch is locked by the Block Tamper account setting and can't be disabled.", isError: true);
            AppLogger.Warning("ToggleAutoLaunch: disable blocked — Block Tamper is enabled");
            return;
        }

        try
        {
            // Both helpers are synchronous and may block for a while, so run
            // them on a background thread; UI updates are enqueued on the
            // dispatcher afterwards.
            bool started = await Task.Run(() =>
            {
                if (enable)
                {
                    ServiceLauncher.EnableAutoLaunch();
                    // The service-running result is only logged. The enabled message is shown even
                    // when the service did not start.
                    return ServiceLauncher.EnsureKeepAliveServiceRunning();
                }
                ServiceLauncher.DisableAutoLaunch();
                return true;
            }).ConfigureAwait(false);

            // The tamper report is sent only after DisableAutoLaunch has returned without
            // throwing. A failed disable is reported as an error, not as tamper.
            if (!enable)
            {
                AppLogger.Warning("Disabling auto-launch");
                await TampTamp.ReportTamperAsync(new TamperType.AutolaunchDisabled()).ConfigureAwait(false);
            }

            _dispatcher.TryEnqueue(() =>
            {
                // The stored setting and the property are changed together on the dispatcher,
                // after the system change has succeeded. A failure leaves both as they were.
                GlobalSettings.SetEnableAutolaunch(enable);
                AutolaunchEnabled = enable;
                FlashMessage(enable
                    ? $"Auto-launch enabled. {BrandSettings.DisplayName} will restart automatically when you sign in or quit it."
                    : $"Auto-launch disabled. {BrandSettings.DisplayName} won't restart automatically.");
            });
            AppLogger.Info($"ToggleAutoLaunch: enable={enable} (service running={started})");
        }
        catch (Exception ex)
        {
            _dispatcher.TryEnqueue(() => FlashMessage($"Couldn't update auto-launch: {ex.Message}", isError: true));
            AppLogger.Error($"ToggleAutoLaunch failed: {ex.Message}");
        }
    }

    /// <summary>Toggles the local "skip auto-update check" flag for this device.</summary>
    [RelayCommand]
    private void ToggleAutoUpdateChecking()
    {
        // This command is synchronous and runs on the UI thread, so it sets properties and flashes
        // the message directly.
        if (BlockIfDeviceRemoved()) return;
        bool disabled = !GlobalSettings.GetIsAutoUpdateCheckingDisabled();
        GlobalSettings.SetIsAutoUpdateCheckingDisabled(disabled);
        IsAutoUpdateCheckingDisabled = disabled;
        FlashMessage(disabled
            ? "Automatic update check disabled."
            : "Automatic update check enabled.");
        AppLogger.Info($"ToggleAutoUpdateChecking: disabled={disabled}");
    }

    // ------------------------------------------------------------------
    // Action feedback helper
    // ------------------------------------------------------------------

    private void FlashMessage(string message, bool isError = false)
    {
        // FlashMessage sets bound properties, so it must run on the UI thread. Callers that are
        // off that thread go through the dispatcher.
        ActionMessage = message;
        ActionMessageIsError = isError;
        ActionMessageVisible = true;
        // Schedule hide after 5 seconds; the property change is then
        // marshalled back through the DispatcherQueue.
        HideAfterDelayAsync(TimeSpan.FromSeconds(5), ++_flashCount);
    }

    private async Task HideAfterDelayAsync(TimeSpan delay, int flash)
    {
        // After ConfigureAwait(false) the continuation runs on a pool thread, so the hide is
        // queued back onto the dispatcher.
        await Task.Delay(delay).ConfigureAwait(false);
        _dispatcher.TryEnqueue(() => { if (flash == _flashCount) ActionMessageVisible = false; });
    }
}
