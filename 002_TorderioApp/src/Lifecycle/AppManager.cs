using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.Logging;
using Torderio.App.Loop;
using Torderio.App.Loop.Subscribers;
using Torderio.App.Settings;

namespace Torderio.App.Lifecycle;

/// <summary>
/// The monitor's lifecycle: its <see cref="State"/> from the account settings, the main loop and
/// the subscribers it runs, and the full sync.
/// </summary>
public sealed class AppManager
{
    public static AppManager Shared { get; } = new();

    private readonly object _gate = new();
    private CancellationTokenSource? _loopCts;

    private AppManager() { }

    /// <summary>
    /// Every periodic job of the app, one line each. Machine-scoped ones run only in the primary
    /// instance (<see cref="LoopSubscriber.MachineScoped"/>).
    /// </summary>
    private static IEnumerable<LoopSubscriber> CreateSubscribers() =>
    [
        new IdleCheckSubscriber(),
        new ProfileStatusSubscriber(),
        new UninstallCheckSubscriber(),
        new MissingProgramFilesCheckSubscriber(),
        new ServiceHealthCheckSubscriber(),
        new RegistryTamperCheckSubscriber(),
        new SafeModeCheckSubscriber(),
        new RefreshSettingsSubscriber(),
    ];

    /// <summary>
    /// Read from the account settings on each call, in the order the dashboard shows them: a
    /// removed device, monitoring switched off, an expired subscription; otherwise Capturing.
    /// Before registration, Initialization.
    /// </summary>
    public AppState State
    {
        get
        {
            if (!GlobalSettings.CheckForPriorRegistration()) return AppState.Initialization;
            if (GlobalSettings.GetDeviceRemovedFromAccount()) return AppState.DeviceRemovedFromAccount;
            if (!GlobalSettings.GetMonitoringEnabled()) return AppState.MonitoringDisabled;
            if (!GlobalSettings.HasActiveSubscription()) return AppState.SubscriptionExpired;
            return AppState.Capturing;
        }
    }

    /// <summary>Starts the main loop with every subscriber; a second call while it runs does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loopCts != null) return;
            _loopCts = new CancellationTokenSource();
            _ = new MainLoop(CreateSubscribers()).RunAsync(_loopCts.Token);
        }
    }

    /// <summary>Cancels the main loop; a tick under way sees its token cancelled.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
        }
    }

    /// <summary>
    /// Syncs this device with the account: its settings fetched again, and with them
    /// <see cref="State"/>. Nothing to sync before registration or without a sign-in; a failing
    /// call throws to the caller.
    /// </summary>
    public async Task FullSyncAsync()
    {
        if (!GlobalSettings.CheckForPriorRegistration())
        {
            AppLogger.Debug("FullSync: not registered, nothing to sync");
            return;
        }
        if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
        {
            AppLogger.Warning("FullSync: not signed in, skipping");
            return;
        }
        var outcome = await SessionManager.Shared.RefreshAccountSettingsAsync().ConfigureAwait(false);
        AppLogger.Info($"FullSync: account settings {outcome}, state {State}");
    }
}
