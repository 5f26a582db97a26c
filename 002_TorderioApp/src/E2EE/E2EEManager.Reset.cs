using System.Net;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.E2EE;

public sealed partial class E2EEManager
{
    /// <summary>
    /// The reset branch of a refresh tick: adopt the fresh device list when the owner has already put
    /// this device on it; otherwise keep one admission request (carrying the kept DevSignPk) in front
    /// of the owner, posting a new one when none is pending or <paramref name="repost"/> asks for it.
    /// A 422 (the request does not fit the account's new chain) marks the reset as rejected.
    /// </summary>
    private async Task ContinueAfterResetAsync(KeyStoreState s, CancellationToken ct, bool repost = false)
    {
        LastRefresh = RefreshOutcome.ResetPending;
        string? deviceUuid = GlobalSettings.GetDeviceUUID();
        if (s.Email is not { } email || string.IsNullOrEmpty(deviceUuid))
        {
            AppLogger.Warning("RefreshKeys: reset pending but no account email or device id is stored — cannot re-register");
            return;
        }
        if (await TryAdoptReadmissionAsync(s, email, deviceUuid, ct).ConfigureAwait(false))
        {
            LastRefresh = RefreshOutcome.Refreshed;
            return;
        }

        EnrollmentPollResponse? poll = null;
        try { poll = await AwsCommunicator.Shared.PollEnrollmentAsync(email, deviceUuid, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { }
        catch (Exception ex)
        {
            AppLogger.Warning($"RefreshKeys: post-reset enrollment poll failed ({ex.Message}) — retrying next tick");
            return;
        }
        if (poll is { State: "pending" } && !repost)
        {
            AppLogger.Info("RefreshKeys: re-admission request pending — waiting for the account owner");
            return;
        }

        try
        {
            await AwsCommunicator.Shared.AddDeviceToAccountAsync(email, GlobalSettings.GetDeviceName() ?? Environment.MachineName, deviceUuid)
                .ConfigureAwait(false);
            NoteEnrollmentPostedNc1();
            AppLogger.Info("RefreshKeys: posted a re-admission request after the encryption reset");
        }
        catch (ServerCommException ex) when (ex.Status == 422)
        {
            E2EEKeyStore.Shared.Update(st => st.ResetRejected = true);
            AppLogger.Warning($"RefreshKeys: re-admission refused ({ex.Message}) — the request does not match the account's new chain");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RefreshKeys: could not post the re-admission request ({ex.Message}) — retrying next tick");
        }
    }
}
