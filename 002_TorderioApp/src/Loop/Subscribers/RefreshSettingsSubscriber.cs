using System;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.E2EE;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.Loop.Subscribers;

/// <summary>
/// Periodically refreshes the signed-in account's settings and the
/// device's E2EE keys, then ticks the device-log request flow.
///
/// Runs every 15 minutes from the first tick. Best-effort: each step
/// logs its failure and is retried on the next period, so runtime
/// behaviour continues on the last good values.
/// </summary>
public sealed class RefreshSettingsSubscriber : LoopSubscriber
{
    public RefreshSettingsSubscriber()
        : base("RefreshSettings", TimeSpan.FromMinutes(15), TimeSpan.Zero)
    { }

    public override async Task Action(CancellationToken ct)
    {
        // Subscribers self-gate on sign-in: the settings endpoints are
        // JWT-authenticated.
        if (SessionManager.Shared.State != AuthState.Session) return;

        // Ensure we have a fresh Cognito idToken before the HTTP call —
        // the loop runs in the background and may tick before the UI has
        // signed in.
        if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false)) return;

        // No device registered yet (or it was removed): nothing to refresh.
        if (string.IsNullOrEmpty(GlobalSettings.GetDeviceUUID()))
        {
            AppLogger.Warning("RefreshSettings: no deviceUUID in storage, skipping");
            return;
        }

        // Refresh the account settings. When the device has been removed
        // the rest of the cycle can only fail, so it is skipped.
        try
        {
            var outcome = await SessionManager.Shared.RefreshAccountSettingsAsync(ct).ConfigureAwait(false);
            // A removed device ends the cycle here, so key refresh and the device-logs tick are
            // skipped as well.
            if (outcome == AccountRefreshOutcome.DeviceRemoved) return;
        }
        catch (Exception ex)
        {
            // This one logs the full exception including its stack. The later steps log only the
            // message.
            AppLogger.Warning(
                $"RefreshSettings: refresh failed (will retry next period): {ex}");
            return;
        }

        // E2EE key refresh, primary instance only. While a log request is
        // pending the refresh is a full one, so the flow below gets its verdict.
        try
        {
            // Returning here ends the method, so a secondary instance also skips the device-logs
            // tick below.
            if (!PrimaryInstance.IsPrimary)
            {
                AppLogger.Debug(
                    "RefreshSettings: secondary instance — E2EE key refresh left to the primary");
                return;
            }
            // The advertised head may stand in for the e2ee service only when no log request is
            // pending: the flow acts only on a refresh that reached Refreshed.
            await E2EEManager.Shared.RefreshKeysAsync(
                ct, useAdvertisedHead: !E2EEManager.Shared.HasRequestedLogRequest)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                "RefreshSettings: key refresh failed (will retry next period): " + ex.Message);
        }

        // Device-logs request flow, independent of whether the key fetch
        // above succeeded; uses whatever keys are current.
        try
        {
            await LogRequestFlow.Shared.TickAsync(
                    E2EEManager.Shared.LogRequestMirror, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                "RefreshSettings: device-logs tick failed (will retry next period): " + ex.Message);
        }
    }
}
