using System.Text.Json.Nodes;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.Brand;
using Torderio.App.E2EE;
using Torderio.App.KeepAlive;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.Authentication;

/// <summary>
/// Where this device stands with its account (<see cref="State"/>) and the steps that move it on:
/// registration (device account, account probe, device add, the owner's approval, E2EE enrollment)
/// and the account-settings refresh that lands in GlobalSettings and feeds the E2EE adverts.
/// </summary>
public sealed class SessionManager
{
    public static SessionManager Shared { get; } = new();

    /// <summary>How often a pending registration asks whether the owner has approved it.</summary>
    internal static TimeSpan ApprovalPollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How often the registration step looks for another Windows account's registration.</summary>
    private static readonly TimeSpan SharedPendingPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>True while the registration-pending marker is this process's own.</summary>
    private volatile bool _ownMarker;
    /// <summary>Counts the requests given up, so a given-up request's poller stops.</summary>
    private volatile int _givenUp;
    private Timer? _sharedPendingPoll;

    private SessionManager()
    {
        State = GlobalSettings.CheckForPriorRegistration() ? AuthState.Session : AuthState.Initialization;
    }

    public AuthState State { get; private set; }

    /// <summary>Another Windows account of this computer registering the device right now, or null.</summary>
    public RegistrationPendingInfo? SharedRegistrationPending { get; private set; }

    public event Action<RegistrationPendingInfo?>? SharedRegistrationPendingChanged;

    /// <summary>Back to the sign-in entry point; a registration this process was waiting on is given up.</summary>
    public void ShowInitialization()
    {
        State = AuthState.Initialization;
        _givenUp++;
        if (_ownMarker) ClearOwnMarker();
    }

    /// <summary>The registration step; watches for another Windows account's registration while it shows.</summary>
    public void ShowRegistration()
    {
        State = AuthState.Register;
        _sharedPendingPoll ??= new Timer(_ => RefreshSharedPending(), null, TimeSpan.Zero, SharedPendingPollInterval);
    }

    private void RefreshSharedPending()
    {
        RegistrationPendingInfo? now = _ownMarker || State != AuthState.Register ? null : RegistrationPendingMarker.TryReadFresh();
        RegistrationPendingInfo? was = SharedRegistrationPending;
        if (now?.Utc == was?.Utc && now?.Email == was?.Email) return;
        SharedRegistrationPending = now;
        SharedRegistrationPendingChanged?.Invoke(now);
    }

    /// <summary>
    /// Registers this device to <paramref name="email"/>'s account: signs in (or signs up a device
    /// account), checks the account exists and has E2EE set up, then asks to add the device with its
    /// E2EE signing key. Returns once the request is in; the owner's approval and the enrollment
    /// finish in the background and move <see cref="State"/> to Session.
    /// </summary>
    /// <exception cref="AccountNotFoundException">No account for the email.</exception>
    /// <exception cref="AccountEncryptionNotSetUpException">The account has no E2EE identity yet.</exception>
    /// <exception cref="ServerCommException">The backend could not be reached or refused the device.</exception>
    public async Task AddDeviceToAccountAsync(string email, string deviceName)
    {
        if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
            await CognitoSession.Shared.SignUpAnonymousDeviceAsync(email).ConfigureAwait(false);

        E2eeAccountProbeResponse probe = await AwsCommunicator.Shared.GetE2eeAccountAsync(email).ConfigureAwait(false);
        if (!probe.AccountExists) throw new AccountNotFoundException(email);
        if (!probe.HasIdentity) throw new AccountEncryptionNotSetUpException(email);

        string deviceUuid = GlobalSettings.GetDeviceUUID() ?? throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);
        _ownMarker = true;
        RegistrationPendingMarker.Write(email, deviceName);
        try
        {
            if (!await AwsCommunicator.Shared.AddDeviceToAccountAsync(email, deviceName, deviceUuid).ConfigureAwait(false))
                throw new ServerCommException(ServerCommErrorKind.DeviceAddRequestRejected, "The account refused to add this device.");
        }
        catch
        {
            ClearOwnMarker();
            throw;
        }
        bool alreadyWaiting = State == AuthState.AwaitingVerification;
        State = AuthState.AwaitingVerification;
        AppLogger.Info($"Registration: device add requested for {email} as \"{deviceName}\" — waiting for the account owner");
        // A second Register while waiting re-sends the request; the one poller already running finishes it.
        int givenUp = _givenUp;
        if (!alreadyWaiting) _ = Task.Run(() => AwaitApprovalAsync(email, deviceName, deviceUuid, givenUp));
    }

    private async Task AwaitApprovalAsync(string email, string deviceName, string deviceUuid, int givenUp)
    {
        while (State == AuthState.AwaitingVerification && givenUp == _givenUp)
        {
            try
            {
                AddDeviceResponse answer = await AwsCommunicator.Shared.WasNewDeviceApprovedAsync(email, deviceUuid).ConfigureAwait(false);
                if (answer.Rejected)
                {
                    AppLogger.Warning("Registration: the account owner rejected this device");
                    ClearOwnMarker();
                    State = AuthState.Register;
                    return;
                }
                if (answer.Granted)
                {
                    await CompleteRegistrationAsync(email, deviceName, deviceUuid).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Registration: approval not complete yet ({ex.Message}) — asking again");
            }
            await Task.Delay(ApprovalPollInterval).ConfigureAwait(false);
        }
    }

    /// <summary>The owner approved: adopt the account's settings and E2EE keys, then mark setup done
    /// for the service.</summary>
    internal async Task CompleteRegistrationAsync(string email, string deviceName, string deviceUuid)
    {
        // Settings first: they carry the E2EE account id and the reset/head adverts enrollment reads.
        await RefreshAccountSettingsAsync().ConfigureAwait(false);
        string accountId = GlobalSettings.GetAltAccountId() ?? throw new InvalidOperationException("The account has no E2EE account id.");
        SignedDeviceList deviceList = await AwsCommunicator.Shared.GetDeviceListAsync(email, default).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The account serves no device list yet.");
        JsonObject memberList = await AwsCommunicator.Shared.GetMemberListRawAsync(email, default).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The account serves no member list yet.");
        await E2EEManager.Shared.CompleteEnrollmentAsync(deviceList, memberList, accountId, email).ConfigureAwait(false);

        GlobalSettings.SetAccountEmail(email);
        GlobalSettings.SetDeviceName(deviceName);
        ServiceLauncher.MarkSetupComplete(deviceUuid);
        await RegenerateSharedSettingsIfRegisteredAsync("registration").ConfigureAwait(false);
        ClearOwnMarker();
        State = AuthState.Session;
        AppLogger.Info($"Registration complete: {email} as \"{deviceName}\"");
    }

    private void ClearOwnMarker()
    {
        RegistrationPendingMarker.Clear();
        _ownMarker = false;
    }

    /// <summary>Writes shared.dat again from this profile's settings once the device is registered.</summary>
    public async Task RegenerateSharedSettingsIfRegisteredAsync(string reason)
    {
        if (!GlobalSettings.CheckForPriorRegistration()) return;
        try
        {
            await SharedSettingsManager.Shared.ExportAsync().ConfigureAwait(false);
            AppLogger.Info($"SessionManager: shared.dat regenerated ({reason})");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SessionManager: could not regenerate shared.dat ({reason}): {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches the account settings, writes them into GlobalSettings and hands the account's E2EE
    /// adverts (reset marker, chain head, log request) to <see cref="E2EEManager"/>.
    /// </summary>
    public async Task<AccountRefreshOutcome> RefreshAccountSettingsAsync(CancellationToken ct = default)
    {
        string deviceUuid = GlobalSettings.GetDeviceUUID() ?? throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);
        AccountSettings settings = await AwsCommunicator.Shared.GetAccountSettingsAsync(deviceUuid, BrandSettings.Version, ct).ConfigureAwait(false);
        if (settings.Deleted)
        {
            GlobalSettings.SetDeviceRemovedFromAccount(true);
            AppLogger.Warning("Account refresh: this device was removed from the account");
            return AccountRefreshOutcome.DeviceRemoved;
        }

        GlobalSettings.SetDeviceRemovedFromAccount(false);
        GlobalSettings.SetMonitoringEnabled(settings.TakeSnapshots);
        GlobalSettings.SetImagesPerMonth(settings.ImagesPerMonth);
        GlobalSettings.SetDoTextRedaction(settings.RedactText);
        GlobalSettings.SetImageBlurIntensity(settings.BlurImages);
        GlobalSettings.SetConfidenceThreshold(GlobalSettings.SensitivityLevelToConfidenceThreshold(settings.Sensitivity));
        GlobalSettings.SetRiskClassesJson(settings.RiskClasses?.ToJsonString());
        GlobalSettings.SetDebug(settings.Debug);
        GlobalSettings.SetAccountExpirationDate(settings.Account.AccountSettings.Premium);
        GlobalSettings.SetBlockTamper(settings.BlockUninstall);
        GlobalSettings.SetDoRateScreenshots(settings.RateScreenshots);
        GlobalSettings.SetAltAccountId(settings.Account.AltAccountId);

        E2EEManager e2ee = E2EEManager.Shared;
        e2ee.NoteAccountE2ee(settings.Account.E2ee);
        // An account without an announce URL is not (or no longer, after a reset) an NC1 account.
        if (settings.Account.E2ee is JsonObject bundle && bundle.ContainsKey("announceUrl") && bundle["announceUrl"] is null)
            e2ee.NoteAccountNotNc1();
        if (settings.Account.E2eeHead is { } head) e2ee.NoteAdvertisedHead(head);
        if (settings.LogRequest is { } mirror) e2ee.NoteLogRequestMirror(mirror);
        AppLogger.Info("Account refresh: settings applied");
        return AccountRefreshOutcome.Applied;
    }
}
