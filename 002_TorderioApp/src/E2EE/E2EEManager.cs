using System.Text.Json.Nodes;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.E2EE;

/// <summary>
/// Holds this device's long-term E2EE keys and coordinates enrollment + epoch key refresh.
/// </summary>
public sealed partial class E2EEManager
{
    public static E2EEManager Shared { get; } = new();

    // An advertised head that matches the pinned head skips the e2ee service only
    // while the last full refresh is younger than this floor.
    public static readonly TimeSpan HintFloor = TimeSpan.FromHours(6);

    // Default retained chain window for incremental refresh.
    private static readonly TimeSpan TranslogRetention = TimeSpan.FromDays(60);

    // Per-record wrap keys are cached by RecordKeyFor, bounded to this many entries.
    private const int RecordKeyCacheMax = 512;

    private readonly object _rkGate = new();
    private readonly Dictionary<string, RecordKey> _recordKeys = new(StringComparer.Ordinal);
    private readonly Queue<string> _recordKeyOrder = new();

    private E2EEManager() { }

    public bool IsEnabled
    {
        get
        {
            KeyStoreState st = E2EEKeyStore.Shared.State;
            // All three must hold: a revoked device stays disabled even with a key and enrollment.
            return !st.Revoked && st.DevSign is not null && st.Enrolled;
        }
    }

    /// <summary>The account service's advertised chain head (from any
    /// response), compared against our pinned head to skip needless refreshes.</summary>
    public TranslogHead? AdvertisedHead { get; private set; }

    /// <summary>Record the advertised head from any signed-in response.</summary>
    public void NoteAdvertisedHead(TranslogHead head) => AdvertisedHead = head;

    /// <summary>The account-owner's last-seen log-request mirror
    /// (raw JSON; LogRequest.Parse does the typed read). Raw = tolerant of additive fields.</summary>
    public JsonObject? LogRequestMirror { get; private set; }

    public void NoteLogRequestMirror(JsonObject mirror) => LogRequestMirror = mirror;

    /// <summary>True while an unclaimed, unexpired request exists — from ANY device.</summary>
    public bool HasRequestedLogRequest
        => LogRequest.Parse(LogRequestMirror)?.IsRequested ?? false;

    public RefreshOutcome LastRefresh { get; private set; } = RefreshOutcome.NotEnrolled;


    /// <summary>This device's view of the current read epoch — records seal to its key.</summary>
    public long CurrentEpoch => E2EEKeyStore.Shared.State.KeyEpoch
        ?? throw new InvalidOperationException("E2EE is not enabled on this device.");

    /// <summary>Number of non-tombstoned devices on the last verified list.</summary>
    public int ActiveDeviceCount => E2EEKeyStore.Shared.State.ActiveDeviceCount;

    /// <summary>True once this device's signing key appeared tombstoned — E2EE disabled.</summary>
    public bool IsRevoked => E2EEKeyStore.Shared.State.Revoked;

    // ---- identity reset -----------------------------------------------------
    /// <summary>The account service's advertised reset marker (from account GET or a signed-PATCH
    /// response), or null when the account is not reset-pending. Informational — the AUTHORITY is
    /// the e2ee service's signed device list and the server's write gate.</summary>
    public E2eeResetMarker? AdvertisedReset { get; private set; }

    /// <summary>The E2EE service's advertised current identity version, if any.</summary>
    public long? AdvertisedIdentityVersion { get; private set; }

    /// <summary>True while this device is identity-reset-pending — uploads are HELD
    /// until the account owner adopts this device on the fresh device list.</summary>
    public bool IsResetPending => E2EEKeyStore.Shared.State.ResetPending;

    /// <summary>True when the last post-reset re-admission attempt was server-rejected (422,
    /// chain mismatch), so the UI distinguishes this case from plain waiting.</summary>
    public bool IsResetRejected => E2EEKeyStore.Shared.State.ResetRejected;

    /// <summary>When the account owner last reset this account's encryption
    /// (the marker time, trusted ms) — the client defers export prompts for 24h after
    /// the owner asked for fresh exports. Null when not reset-pending.</summary>
    public DateTime? LastResetAtUtc
    {
        get
        {
            long? at = E2EEKeyStore.Shared.State.LastResetAt;
            // The stored value is Unix milliseconds, converted to a UTC DateTime.
            return at is long v ? DateTimeOffset.FromUnixTimeMilliseconds(v).UtcDateTime : null;
        }
    }

    /// <summary>When this device re-admitted after an encryption
    /// reset, or null. Drives the once-dismissible reset notice on the home screen.</summary>
    public DateTime? ResetAdoptedAtUtc => E2EEKeyStore.Shared.State.ResetAdoptedAt;

    /// <summary>True while the post-reset re-admission notice should show: adopted from a
    /// reset, not dismissed, and not currently reset-pending.</summary>
    public bool ResetNoticeVisible
    {
        get
        {
            KeyStoreState st = E2EEKeyStore.Shared.State;
            return st.ResetAdoptedAt is not null && !st.ResetNoticeDismissed && !st.ResetPending;
        }
    }

    /// <summary>The user dismissed the post-reset notice.</summary>
    public void DismissResetNotice()
        => E2EEKeyStore.Shared.Update(st => st.ResetNoticeDismissed = true);

    /// <summary>Uploads pause; the last stored poll acts.</summary>
    public bool UploadsHeld => IsResetPending;

    /// <summary>Learn reset state from an account GET or a signed-PATCH
    /// response body — the SAME acts as the poll's reset branch.
    /// Adopts only a marker NEWER than our pinned last-reset time, so a racing
    /// stale advert never bounces a device back into hold.</summary>
    public void NoteAccountE2ee(JsonNode? e2ee)
    {
        // Both adverts are overwritten on every call, and a response without a marker clears
        // AdvertisedReset to null.
        AdvertisedReset = E2eeResetMarker.Parse(e2ee);
        AdvertisedIdentityVersion = E2eeResetMarker.IdentityVersionOf(e2ee);
        if (AdvertisedReset is not { } marker) return;
        KeyStoreState st = E2EEKeyStore.Shared.State;
        // Not-enrolled devices ignore the marker entirely, and an already-pending device is not
        // re-entered, so LastResetAt is not overwritten mid-hold.
        if (st.ResetPending || !st.Enrolled) return;          // already acting / nothing to reset
        // An equal timestamp also counts as stale, so re-reading the same marker never re-triggers
        // the hold.
        if (st.LastResetAt is { } lastReset && marker.At <= lastReset) return;  // stale advert
        EnterResetPending(marker);
    }

    /// <summary>Adopt the reset: stop ALL sealing and ALL previous-epoch material
    /// promptly (the new epoch/keys ride every account GET), and surface
    /// the reset through the UI banner. Unsent plaintext QUEUES for the post-reset
    /// session — it is never sealed (the marker may be stale) and never discarded
    /// (abandoning it would strand the re-queue).</summary>
    private void EnterResetPending(E2eeResetMarker marker)
    {
        // DevSign is not touched here, so the device keeps its identity. Clearing Enrolled would
        // stop the reset from being handled.
        E2EEKeyStore.Shared.Update(st =>
        {
            st.ResetPending = true;
            st.ResetRejected = false;
            st.LastResetAt = marker.At;
            // Every epoch-scoped value goes now; the new epoch and its key
            // arrive with the owner's re-admission. The device signing key STAYS.
            st.KeyEpoch = null;
            st.EpochPk = null;
            st.TranslogHead = null;
            st.TranslogEntries = null;
            st.ActiveDeviceCount = 0;
            st.LastFullRefreshUtc = null;
        });
        // Per-record keys derive from the epoch public key — none of them are
        // valid under the new epoch, so the cache must not outlive it.
        ResetRecordKeyCache();
        AppLogger.Warning(
            $"E2EE: the account's encryption was RESET by its owner (declared {DateTimeOffset.FromUnixTimeMilliseconds(marker.At).ToString("u")}, " +
            $"state '{marker.State}') — image/event uploads are HELD until this device is back on the device list");

        // Dashboard counter entries from before the reset time refer to records
        // the server purged with the reset, so they are dropped here.
        try
        {
            // Runs after the state update, so a failure here is logged and does not undo the hold.
            int dropped = Torderio.App.Settings.MetricsCounter.DropBefore(
                DateTimeOffset.FromUnixTimeMilliseconds(marker.At).UtcDateTime);
            if (dropped > 0)
                AppLogger.Info($"E2EE: dropped {dropped} dashboard counter entr{(dropped == 1 ? "y" : "ies")} from before the reset (the server purged those records)");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"E2EE: could not prune the dashboard counters after the reset: {ex.Message}");
        }
    }

    /// <summary>On-demand check-now: while pending, do not wait up to
    /// ~30–60 s for the first poll cycle — fetch and continue immediately, exactly as the
    /// poll's reset branch would.</summary>
    public async Task CheckResetNowAsync(CancellationToken ct = default)
    {
        KeyStoreState s = E2EEKeyStore.Shared.State;
        if (!s.ResetPending) return;
        if (!CognitoSession.Shared.IsSignedIn && !await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
        {
            AppLogger.Warning("CheckResetNow: no signed-in session — cannot reach the account");
            return;
        }
        // The rejected state must not outlive the failure that set it; it is
        // one of many reset-rejected causes, processed above as normal. CLEAR IT FIRST —
        // before registration — so a registration link-cost 403 leaves
        // WaitForReadmissionAsync free to retry; the AFTER-A-SUCCESSFUL-UPLOAD clear
        // stays and simply runs on retries that complete.
        bool wasRejected = s.ResetRejected;
        // Cleared before continuing, so a failure inside ContinueAfterResetAsync can set it again
        // for this attempt.
        if (wasRejected) E2EEKeyStore.Shared.Update(st => st.ResetRejected = false);
        // repost is true only when the last attempt had been rejected.
        await ContinueAfterResetAsync(E2EEKeyStore.Shared.State, ct, repost: wasRejected)
            .ConfigureAwait(false);
    }

    /// <summary>If this device is already on the FRESH device list (the owner
    /// approved it while we were a stale unconfirmed copy — e.g. the account emailed
    /// the confirmation link and clicked it), ADOPT it directly with the same
    /// full-chain verification as a normal refresh, instead of posting a request the
    /// now-gone registration would reject forever (that was the quarantine).
    /// Returns true when adopted; false lets the caller re-register (the reset-cleared state kept).</summary>
    private async Task<bool> TryAdoptReadmissionAsync(
        KeyStoreState s, string email, string deviceUuid, CancellationToken ct)
    {
        SignedDeviceList? list;
        try { list = await AwsCommunicator.Shared.GetDeviceListAsync(email, ct).ConfigureAwait(false); }
        // A definitive 404 (no device list — fresh account / state wiped after
        // the reset) means no fresh list to adopt; the run falls through to registration.
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        { return false; }
        catch (Exception ex) { AppLogger.Warning($"RefreshKeys: post-reset device list fetch failed ({ex.Message}) — trying the enrollment path"); return false; }
        // Without a local signing key there is nothing to match, so the method gives up and
        // registration is tried.
        if (list is null || s.DevSign is not { } devSign) return false;
        DeviceListEntry? ours = list.Devices.FirstOrDefault(d => d.DevSignPk == devSign.Pk);
        // A tombstoned entry on the fresh list is treated as absent, never adopted.
        if (ours is null || ours.RevokedAt is not null) return false;   // not on the fresh list / revoked

        JsonObject? memberList;
        List<JsonObject> translog;
        try
        {
            memberList = await AwsCommunicator.Shared.GetMemberListRawAsync(email, ct).ConfigureAwait(false);
            translog = await AwsCommunicator.Shared.GetTranslogAsync(email, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RefreshKeys: post-reset member list / chain fetch failed ({ex.Message}) — retrying next tick");
            return false;
        }
        // The member list is this path's epoch-key PIN.
        // Absent must NOT proceed to registration.
        if (memberList is null) return false;
        // GlobalSettings keeps its own copy of the account id (set at sign-in/register);
        // the pinned E2EE store's AccountId is the fallback. Neither being available
        // means this device was never identified to E2EE — registration cannot proceed.
        string? accountId = GlobalSettings.GetAltAccountId() ?? s.AccountId;
        // An empty string is treated the same as null.
        if (string.IsNullOrEmpty(accountId)) return false;

        // Uses the same verification as enrollment, which also clears ResetPending and records the
        // adoption time.
        try { CompleteEnrollment(list, memberList, translog, accountId, email); }
        catch (Exception ex)
        {
            AppLogger.Error($"RefreshKeys: the re-admitted device list did not verify ({ex.Message}) — refusing it");
            return false;
        }
        AppLogger.Info("RefreshKeys: re-admitted automatically after the account's encryption reset — new chain verified from genesis, uploads resume sealed to the new key");

        // The request we just fulfilled is obsolete — withdraw it so the web's pending
        // view clears without the owner having to reject it.
        await WithdrawOwnRequestAsync(email, deviceUuid, ct).ConfigureAwait(false);
        return true;
    }

    private static async Task WithdrawOwnRequestAsync(string email, string deviceUuid, CancellationToken ct)
    {
        try
        {
            EnrollmentPollResponse? poll = await AwsCommunicator.Shared.PollEnrollmentAsync(email, deviceUuid, ct).ConfigureAwait(false);
            // Only a pending request with a non-empty id is withdrawn; any other poll state is
            // left alone.
            if (poll is { State: "pending", RequestId: { Length: > 0 } reqId })
            {
                await AwsCommunicator.Shared.RejectEnrollmentAsync(email, deviceUuid, reqId, ct).ConfigureAwait(false);
                AppLogger.Info("RefreshKeys: withdrew this device's now-unneeded enrollment request");
            }
        }
        // No request to withdraw is expected and not louder than that, but one
        // left behind is harmless: the re-admitted device is enrolled. 404 only —
        // other failures still log.
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { }
        catch (Exception ex) { AppLogger.Warning($"RefreshKeys: could not withdraw the stale enrollment request ({ex.Message}) — the web hides it"); }
    }

    /// <summary>Was this account registered via NC1 (announce-and-request) or NotNC1
    /// (key-pinned)? Drives the register POST body: a registered NC1 account must carry the
    /// resolver material. Cached per process; Unknown until learned.</summary>
    public EnrollmentScheme RegistrationScheme { get; private set; } = EnrollmentScheme.Unknown;

    /// <summary>A manual enrollment request proves the account registered via the
    /// announce-and-request path — i.e. the account's scheme is NC1 regardless of what the
    /// account GET reported.</summary>
    public void NoteEnrollmentPostedNc1() => RegistrationScheme = EnrollmentScheme.Nc1;

    /// <summary>When the account GET reports non-NC1 (announce_url null — a RESET has removed
    /// it), refresh the cached scheme so a stale NC1 reading does not post a resolver field
    /// this account's register gate rejects.</summary>
    public void NoteAccountNotNc1() => RegistrationScheme = EnrollmentScheme.NotNc1;

    // ---- account-first enrollment --------------------------------------------

    /// <summary>The signing pubkey a waiting device announces (base64).</summary>
    public EnrollmentInfo? PendingEnrollment
    {
        get
        {
            KeyStoreState st = E2EEKeyStore.Shared.State;
            // Returns null once enrolled, so only a waiting device announces a key.
            if (st.DevSign is not { } sign || st.Enrolled) return null;
            return new EnrollmentInfo { DevSignPk = sign.Pk };
        }
    }

    /// <summary>Generate and store the device signing key if absent; return the machine-shaped
    /// pins (payload v2 — verify URL + X-Wing request key are GONE).</summary>
    public EnrollmentInfo BeginOrResumeEnrollment()
    {
        EnrollmentInfo? info = null;
        E2EEKeyStore.Shared.Update(s =>
        {
            // Keeps an existing key, so calling this again resumes with the same announced public
            // key.
            if (s.DevSign is null)
            {
                using Sodium.KeyPair signKp = Sodium.PublicKeyAuth.GenerateKeyPair();
                s.DevSign = StoredKeyPair.From(signKp.PublicKey, signKp.PrivateKey);
            }
            info = new EnrollmentInfo { DevSignPk = s.DevSign.Pk };
        });
        AppLogger.Info("E2EE enrollment material ready (device signing key).");
        return info!;
    }

    /// <summary>Drop a stored, never-approved device key so the next Enroll() mints fresh ones.</summary>
    public void ClearPendingEnrollment()
    {
        // An enrolled device's key is never dropped here.
        E2EEKeyStore.Shared.Update(s => { if (!s.Enrolled) s.DevSign = null; });
    }

    /// <summary>FULL trusted-fetch translog (pin reads carry no trust
    /// context yet).</summary>
    public async Task CompleteEnrollmentAsync(
        SignedDeviceList deviceList, JsonObject memberList, string accountId, string email,
        CancellationToken ct = default)
    {
        // Accounts-held chain-of-custody (Translog.cs).
        List<JsonObject> translog = await AwsCommunicator.Shared.GetTranslogAsync(email, ct).ConfigureAwait(false);
        CompleteEnrollment(deviceList, memberList, translog, accountId, email);
    }

    /// <summary>Verify the pinned device list + member list against translog chain
    /// custody, then persist to the protected keystore.</summary>
    public void CompleteEnrollment(
        SignedDeviceList deviceList, JsonObject memberList, IReadOnlyList<JsonObject> translog,
        string accountId, string email)
    {
        KeyStoreState pre = E2EEKeyStore.Shared.State;
        StoredKeyPair devSign = pre.DevSign ?? throw new InvalidOperationException("No device-signing key.");

        // Rejected before chain verification so that an empty log never seeds the pinned head.
        if (translog.Count == 0)
            throw new InvalidOperationException(
                "Account has no transparency log — bootstrap incomplete?");

        // Passing the pinned head lets the verifier check continuity with what this device already
        // saw; it is null on first enrollment and after a reset.
        Translog.ChainResult chain = Translog.VerifyChain(accountId, translog, pre.TranslogHead);
        // Every signature check below uses the chain head's signer key, not a key taken from the
        // document being checked.
        byte[] custodyPk = Convert.FromBase64String(chain.Head.SignerPk);

        Translog.AssertDocCommitted("device-list", chain.LatestDeviceList, deviceList.Version,
            Translog.DocHashDeviceList(deviceList));
        if (!Sodium.PublicKeyAuth.VerifyDetached(
                Convert.FromBase64String(deviceList.IdentitySig), deviceList.SignedBytes(), custodyPk))
            throw new InvalidOperationException("Device list signature is not authentic under chain custody.");

        // Matches this device by signing public key, because DeviceId is not known until this
        // entry is found.
        DeviceListEntry ourEntry = deviceList.Devices.FirstOrDefault(d => d.DevSignPk == devSign.Pk)
            ?? throw new InvalidOperationException(
                "Approved device list does not contain this device's signing key.");
        if (ourEntry.RevokedAt is not null)
            throw new InvalidOperationException("This device is tombstoned on the approved device list.");

        MemberListInfo info = VerifyMemberList(memberList, chain);

        // All verification throws above this point, so nothing is persisted unless every check
        // passed.
        E2EEKeyStore.Shared.Update(state =>
        {
            state.AccountId = accountId;
            state.DeviceId = ourEntry.DeviceId;
            state.Email = email;
            state.KeyEpoch = info.KeyEpoch;
            state.EpochPk = info.EpochPk;
            state.Revoked = false;
            state.ActiveDeviceCount = deviceList.Devices.Count(d => d.RevokedAt is null);
            state.TranslogHead = chain.Head;
            // Prune obligation (enrollment) — retain only the last 60 days
            // of verified history, indefinitely on a skewed clock (fail safe).
            state.TranslogEntries = PruneRetainedTranslog(chain.Verified.ToList(), chain.Head);
            state.LastFullRefreshUtc = DateTime.UtcNow;
            // This is a re-admission completing — surface the post-reset notice once.
            if (state.ResetPending)
            {
                state.ResetAdoptedAt = DateTime.UtcNow;
                state.ResetNoticeDismissed = false;
            }
            state.ResetPending = false;
            state.ResetRejected = false;
            // Keeps the stored identity version when none was advertised.
            state.IdentityVersion = AdvertisedIdentityVersion ?? state.IdentityVersion;
            // LastResetAt only moves forward, which keeps the stale-advert check in
            // NoteAccountE2ee monotone.
            if (AdvertisedReset is { } enrolledMarker
                && (state.LastResetAt is null || enrolledMarker.At > state.LastResetAt))
                state.LastResetAt = enrolledMarker.At;
        });
        // Clears record keys derived from any earlier epoch key.
        ResetRecordKeyCache();            // fresh local key material — nothing cached is trusted yet
        AppLogger.Info($"E2EE enrollment complete: accountId={accountId}, deviceId={ourEntry.DeviceId}, " +
                       $"epoch={info.KeyEpoch}, devices-on-list={deviceList.Devices.Count}, chain head seq {chain.Head.Seq}");
    }

    /// <summary>The member-list half of chain-of-custody verification,
    /// shared by enrollment AND refresh: committed hash + owner signature (the
    /// owner key is custody-checked against the chain head).</summary>
    private static MemberListInfo VerifyMemberList(JsonObject memberList, Translog.ChainResult chain)
    {
        MemberListInfo info = MemberListInfo.From(memberList);
        Translog.AssertDocCommitted("member-list", chain.LatestMemberList, info.Version,
            Translog.DocHashMemberList(memberList));
        // The owner key in the member list must be exactly the chain head's signer, compared as
        // base64 strings, before its signature is trusted.
        if (info.OwnerIdSignPk != chain.Head.SignerPk)
            throw new InvalidOperationException(
                "Member list owner key does not match transparency-log custody (possible key substitution).");
        if (!Sodium.PublicKeyAuth.VerifyDetached(
                Convert.FromBase64String(info.OwnerSig), Translog.MemberListSignedBytes(memberList),
                Convert.FromBase64String(info.OwnerIdSignPk)))
            throw new InvalidOperationException("Member list owner signature is not authentic.");
        return info;
    }

    /// <summary>Prune obligation — drop retained chain entries older than
    /// <see cref="TranslogRetention"/>, but never the head. Keep everything when
    /// the clock is untrusted (a skewed clock must not discard evidence).</summary>
    private static List<JsonObject> PruneRetainedTranslog(List<JsonObject> retained, TranslogHead head)
    {
        // Returns the list unchanged, so with an untrusted clock the retained tail grows without
        // bound.
        if (!Utils.TrustedTime.IsClockTrusted)
        {
            AppLogger.Warning("RefreshKeys: clock untrusted — keeping every retained chain entry");
            return retained;
        }
        // Trusted-now relay; a skewed clock NEVER discards evidence.
        long cutoffMs = (long)((Utils.TrustedTime.Now - TranslogRetention)
            - DateTime.UnixEpoch).TotalMilliseconds;
        List<JsonObject> pruned = Translog.PruneRetained(retained, head, cutoffMs);
        if (pruned.Count < retained.Count)
            AppLogger.Info($"RefreshKeys: discarded {retained.Count - pruned.Count} retained chain entries older than {TranslogRetention.TotalDays:0} days ({pruned.Count} kept)");
        return pruned;
    }

    public async Task RefreshKeysAsync(CancellationToken ct = default, bool useAdvertisedHead = false)
    {
        // Reset branch — under reset the slug still resolves, but the goal is
        // no longer "key refresh": it is join-the-new-chain, and this same eager tick
        // does it. Checked FIRST — everything below assumes a signed-in, non-revoked account.
        KeyStoreState s0 = E2EEKeyStore.Shared.State;
        // While reset-pending, LastRefresh is not updated by this branch.
        if (s0.ResetPending) { await ContinueAfterResetAsync(s0, ct).ConfigureAwait(false); return; }
        if (!s0.Enrolled || s0.Email is not { } email || s0.DevSign is not { } devSign)
        {
            LastRefresh = RefreshOutcome.NotEnrolled;
            return;
        }
        if (s0.Revoked)
        {
            LastRefresh = RefreshOutcome.NotEnrolled; // revocation is terminal — no refresh can undo it
            return;
        }
        // Set before the try so that every early return below leaves Failed, except the paths that
        // set Refreshed or SkippedUnchanged explicitly.
        LastRefresh = RefreshOutcome.Failed;
        try
        {
            // Advertised-head reconciliation (the e2etag analog for the
            // account service, which carries no etags): an account-provided head that
            // EQUALS the pinned head proves nothing changed, so the e2ee service is
            // skipped entirely — idempotent, bounded by the 6 h hint floor (an unconditional
            // refresh still runs when the floor has lapsed). A head BEHIND the pinned head
            // is anomalous by chain-of-custody rules and always falls through to a real read.
            if (useAdvertisedHead && AdvertisedHead is { } adv
                && s0.TranslogHead is { } pinnedHead
                && s0.TranslogEntries is not null)
            {
                // A missing full-refresh time is treated as DateTime.MinValue, which makes
                // sinceFull huge, so the skip can never apply before a first full refresh.
                TimeSpan sinceFull = DateTime.UtcNow
                    - (s0.LastFullRefreshUtc ?? DateTime.MinValue);
                // Needs both seq and hash to match, so a same-seq fork is never skipped. A head
                // ahead of ours falls through to a normal read.
                if (adv.Seq == pinnedHead.Seq && adv.Hash == pinnedHead.Hash && sinceFull < HintFloor)
                {
                    AppLogger.Info($"RefreshKeys: advertised head {adv.Seq} matches the pinned head — e2ee service skipped " +
                                   $"(next unconditional refresh in {(HintFloor - sinceFull).TotalMinutes:0} min)");
                    LastRefresh = RefreshOutcome.SkippedUnchanged;
                    return;
                }
                if (adv.Seq < pinnedHead.Seq)
                    AppLogger.Warning($"RefreshKeys: account service advertises head {adv.Seq} BEHIND our pinned {pinnedHead.Seq} — refreshing from the e2ee service");
            }

            // Incremental read; full fetch only when nothing is pinned yet.
            bool incremental = s0.TranslogHead is not null
                               && s0.TranslogEntries is not null;
            List<JsonObject> translog;
            try
            {
                // Asks for entries starting one past the pinned head. For example, a pinned seq of
                // 41 requests from 42, and an empty answer means nothing new.
                translog = await AwsCommunicator.Shared.GetTranslogAsync(
                    email, ct, fromSeq: incremental
                        ? s0.TranslogHead!.Seq + 1 : null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"RefreshKeys: could not fetch transparency log ({ex.Message}) — retrying next tick");
                return;
            }
            // A FULL fetch returning nothing for an enrolled account is a liar
            // — fail closed. An incremental "nothing past your head" is
            // the normal steady state, never an error.
            if (!incremental && translog.Count == 0)
            {
                AppLogger.Error("RefreshKeys: TRANSPARENCY FAILURE — server returned an empty log for an enrolled account");
                return;
            }

            Translog.ChainResult chain;
            try
            {
                chain = incremental
                    ? Translog.ExtendChain(
                        s0.AccountId, s0.TranslogHead!,
                        s0.TranslogEntries!, translog)
                    : Translog.VerifyChain(
                        s0.AccountId, translog, s0.TranslogHead);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RefreshKeys: TRANSPARENCY FAILURE — {ex.Message} — refusing to adopt any server state");
                return;
            }
            // Logs an incremental run only when it verified new entries. A full fetch always logs,
            // even with zero entries, which the empty-log check above has already ruled out.
            if (chain.Verified.Count > 0 || !incremental)
                AppLogger.Info($"RefreshKeys: verified {chain.Verified.Count} {(incremental ? "new " : "")}chain entries " +
                               $"(head seq {chain.Head.Seq}){(incremental ? "" : " — full fetch, seeding the retained tail")}");

            // Incremental runs append the newly verified entries to the pinned tail before
            // pruning. Full runs replace the tail with what was just verified.
            List<JsonObject> retained = PruneRetainedTranslog(
                incremental
                    ? (s0.TranslogEntries!).Concat(chain.Verified).ToList()
                    : chain.Verified.ToList(),
                chain.Head);

            byte[] custodyPk = Convert.FromBase64String(chain.Head.SignerPk);

            // ---- device list: fetched, custody-verified, committed in chain ----

            SignedDeviceList? deviceList = await AwsCommunicator.Shared.GetDeviceListAsync(email, ct).ConfigureAwait(false);
            if (deviceList is null)
            {
                // The chain commits a device list but the server serves none —
                // withholding callers deterministically fail.
                AppLogger.Error("RefreshKeys: TRANSPARENCY FAILURE — chain commits a device list but the server returned none");
                return;
            }
            try
            {
                Translog.AssertDocCommitted("device-list", chain.LatestDeviceList, deviceList.Version,
                    Translog.DocHashDeviceList(deviceList));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RefreshKeys: TRANSPARENCY FAILURE — {ex.Message} — refusing this device list");
                return;
            }

            // The identity signature is verified against
            // the chain-custodied identity pubkey — never against a key embedded
            // in the device list (which is signed BY that identity).
            if (!Sodium.PublicKeyAuth.VerifyDetached(
                    Convert.FromBase64String(deviceList.IdentitySig), deviceList.SignedBytes(), custodyPk))
            {
                AppLogger.Error("RefreshKeys: device list signature not authentic under chain custody — refusing it");
                return;
            }

            // Looked up by DeviceId, whereas enrollment and re-admission match on the signing
            // public key.
            DeviceListEntry? ourEntry = deviceList.Devices.FirstOrDefault(d => d.DeviceId == s0.DeviceId);
            if (ourEntry is null)
            {
                // We are no longer on the device list at all — tombstoned away.
                AppLogger.Warning("RefreshKeys: this device is no longer on the signed device list — treating as revoked");
                // Revocation still persists the verified head and retained tail, so the next read
                // starts past this point. It sets no epoch fields; PrepareSeal refuses anyway once
                // Revoked is set.
                E2EEKeyStore.Shared.Update(st => { st.Revoked = true; st.TranslogHead = chain.Head; st.TranslogEntries = retained; st.LastFullRefreshUtc = DateTime.UtcNow; });
                ResetRecordKeyCache();
                LastRefresh = RefreshOutcome.Refreshed;
                return;
            }
            if (ourEntry.RevokedAt is not null)
            {
                AppLogger.Warning($"RefreshKeys: this device was revoked at {ourEntry.RevokedAt} — latching E2EE off");
                E2EEKeyStore.Shared.Update(st => { st.Revoked = true; st.TranslogHead = chain.Head; st.TranslogEntries = retained; st.LastFullRefreshUtc = DateTime.UtcNow; });
                ResetRecordKeyCache();
                LastRefresh = RefreshOutcome.Refreshed;
                return;
            }

            // ---- member list: the epoch-key pin -------------------------------

            JsonObject? memberList = await AwsCommunicator.Shared.GetMemberListRawAsync(email, ct).ConfigureAwait(false);
            if (memberList is null)
            {
                AppLogger.Error("RefreshKeys: TRANSPARENCY FAILURE — chain commits a member list but the server returned none");
                return;
            }
            MemberListInfo info;
            try
            {
                info = VerifyMemberList(memberList, chain);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RefreshKeys: TRANSPARENCY FAILURE — {ex.Message} — refusing this member list");
                return;
            }

            // ---- adopt --------------------------------------------------------

            // Persist the verified head, retained tail, and device list facts
            // (none of these are secret — the Protect is device-binding, not
            // confidentiality).
            int activeDevices = deviceList.Devices.Count(d => d.RevokedAt is null);
            // Also counts a changed public key under the same epoch number as a change, so cached
            // record keys derived from the old key get dropped.
            bool epochChanged = info.KeyEpoch != s0.KeyEpoch
                                || info.EpochPk != s0.EpochPk;
            // Only a changed epoch can refuse here. A missing local epoch counts as 0, so the
            // first adoption always passes, and a lower epoch than the pinned one is never
            // adopted.
            if (epochChanged && info.KeyEpoch < (s0.KeyEpoch ?? 0))
            {
                AppLogger.Error($"RefreshKeys: member list epoch {info.KeyEpoch} is OLDER than ours ({s0.KeyEpoch}) — refusing to step back");
                return;
            }
            E2EEKeyStore.Shared.Update(st =>
            {
                st.TranslogHead = chain.Head;
                st.TranslogEntries = retained;
                st.LastFullRefreshUtc = DateTime.UtcNow;
                st.ActiveDeviceCount = activeDevices;
                st.KeyEpoch = info.KeyEpoch;
                st.EpochPk = info.EpochPk;
            });
            if (epochChanged)
            {
                ResetRecordKeyCache();
                AppLogger.Info($"RefreshKeys: adopted epoch {info.KeyEpoch} public key (1216-byte X-Wing); new records seal to it");
            }
            LastRefresh = RefreshOutcome.Refreshed;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RefreshKeys failed (will retry next tick): {ex.Message}");
        }
    }

    private void ResetRecordKeyCache()
    {
        lock (_rkGate) { _recordKeys.Clear(); _recordKeyOrder.Clear(); }
    }

    /// <summary>The wrap key for a record at (recordId, epoch), derived once and cached.</summary>
    private RecordKey RecordKeyFor(string recordId, long epoch, string epochPkB64, string accountId, string deviceId)
    {
        // The cache key puts the epoch first, so the same record id under epochs 7 and 8 gives
        // "7|rec" and "8|rec", two separate entries. The invariant culture keeps the digits stable
        // whatever the user's locale.
        string key = epoch.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + recordId;
        lock (_rkGate) {
            if (_recordKeys.TryGetValue(key, out RecordKey? hit)) return hit;
            RecordKey fresh = RecordKey.Create(Convert.FromBase64String(epochPkB64), accountId, deviceId, epoch, recordId);
            _recordKeys[key] = fresh;
            _recordKeyOrder.Enqueue(key);
            // Trims in insertion order, not by use, so a frequently read key can still be evicted.
            // An evicted key's bytes are left as they are: another thread may still be sealing
            // with that RecordKey. With RecordKeyCacheMax = 512, the 513th distinct
            // (epoch, record) pair evicts the first one inserted.
            while (_recordKeyOrder.Count > RecordKeyCacheMax && _recordKeyOrder.Dequeue() is { } gone)
                _recordKeys.Remove(gone);
            return fresh;
        }
    }

    /// <summary>Encrypt plaintext bytes for (recordId, field) to the device's current epoch key.</summary>
    public byte[] EncryptBlob(byte[] plaintext, string recordId, string field)
    {
        (EnvelopeAad aad, RecordKey key, byte[] sign) = PrepareSeal(recordId, field);
        return SodiumEnvelope.Seal(plaintext, aad, key, sign);
    }

    /// <summary>String convenience.</summary>
    public string EncryptString(string plaintext, string recordId, string field)
    {
        (EnvelopeAad aad, RecordKey key, byte[] sign) = PrepareSeal(recordId, field);
        return SodiumEnvelope.SealString(plaintext, aad, key, sign);
    }

    /// <summary>The ONE seal prologue: the enabled check,
    /// epoch resolution, the AAD, and the cached key.</summary>
    private (EnvelopeAad aad, RecordKey key, byte[] sign) PrepareSeal(string recordId, string field)
    {
        KeyStoreState s = E2EEKeyStore.Shared.State;
        if (s.Revoked || s.DevSign is null || !s.Enrolled)
            throw new InvalidOperationException("E2EE is not enabled on this device — check IsEnabled before encrypting.");
        // Enrolled with a null epoch is assumed not to happen. EnterResetPending clears the epoch
        // but keeps Enrolled; sealing during a reset relies on callers checking UploadsHeld.
        long epoch = s.KeyEpoch!.Value;
        return (new EnvelopeAad { AccountId = s.AccountId, RecordId = recordId, DeviceId = s.DeviceId, Epoch = epoch, Field = field },
                RecordKeyFor(recordId, epoch, s.EpochPk!, s.AccountId!, s.DeviceId!), s.DevSign.PrivateKey);
    }

    /// <summary>Outcome of the last <see cref="RefreshKeysAsync"/> attempt.</summary>
    public enum RefreshOutcome { NotEnrolled, SkippedUnchanged, Refreshed, Failed, ResetPending }

    /// <summary>The registration scheme once learned (sticky for the process).</summary>
    public enum EnrollmentScheme { Unknown, Nc1, NotNc1 }
}
