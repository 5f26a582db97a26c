using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Diagnostics;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.E2EE
{
    /// <summary>
    /// Support-assisted device logs. The account owner requested THIS device's
    /// logs through the support agent. The request arrives in the mirror, is
    /// verified here, and then either the device report is uploaded or a signed
    /// rejection is sent. Nothing uploads without such a request.
    ///
    /// Runs inside the shared refresh tick: it reads the tick's own findings
    /// (the mirror and the refresh outcome) and never writes the mirror.
    /// Nothing here throws into the tick's caller.
    /// </summary>
    public sealed class LogRequestFlow
    {
        public static LogRequestFlow Shared { get; } = new LogRequestFlow();

        /// <summary>Hard cap on how long an unfinished upload is retried before it is dropped.</summary>
        private static readonly TimeSpan PendingMaxAge = TimeSpan.FromDays(7);

        public enum Result
        {
            /// <summary>Nothing to do (no valid pending request).</summary>
            None,
            /// <summary>A request may be pending, nothing was sent.</summary>
            Held,
            /// <summary>A request was seen but ignored (expired / wrong account / already done).</summary>
            Ignored,
            /// <summary>Rejected by the device and the rejection was sent.</summary>
            Rejected,
            /// <summary>The upload was sent and completed.</summary>
            Sent,
            /// <summary>The server already finished it.</summary>
            Gone,
            /// <summary>The tick could not run; retried next tick.</summary>
            Failed,
        }

        /// <summary>What the last tick did.</summary>
        public Result LastResult { get; private set; }

        /// <summary>Log-safe detail of the last attempt (ticket, never key material).</summary>
        public string? LastDetail { get; private set; }

        /// <summary>Produces the device report bytes for a verified request.</summary>
        public delegate Task<byte[]> ReportSource(string requestId, CancellationToken ct);

        private readonly ReportSource _reports;

        LogRequestFlow() : this(DeviceLogReport.BuildAsync) { }

        public LogRequestFlow(ReportSource reports) => _reports = reports;

        // -----------------------------------------------------------------
        // Re-entrancy: ONE gate - a tick already running means "try shortly".
        // -----------------------------------------------------------------
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One pass of the tick's log-request block. Never throws. <paramref name="mirror"/>
        /// is the fresh live mirror or null when it could not be read.
        /// </summary>
        public async Task<Result> TickAsync(JsonObject? mirror, CancellationToken ct = default)
        {
            // A zero timeout makes this a non-blocking try: an overlapping tick returns Held at
            // once instead of queueing behind the running one, so two ticks never touch the
            // pending upload together.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
                return Quiet(LogRequest.Parse(mirror)?.RequestId, "a tick is already running", Result.Held);
            try
            {
                // LastResult is only set after DoTickAsync returns, so while a tick is in flight
                // it still reports the previous tick's outcome.
                var r = await DoTickAsync(mirror, ct).ConfigureAwait(false);
                LastResult = r;
                return r;
            }
            catch (OperationCanceledException)
            {
                LastResult = Result.Failed;
                return Result.Failed;
            }
            catch (Exception e)
            {
                AppLogger.Warning($"device logs: tick failed (will retry): {e}");
                LastDetail = e.Message;
                LastResult = Result.Failed;
                return Result.Failed;
            }
            finally
            {
                // Released in finally so a throwing tick can never leave the gate held and block
                // every later tick.
                _gate.Release();
            }
        }

        // -----------------------------------------------------------
        // One tick.
        // -----------------------------------------------------------
        private async Task<Result> DoTickAsync(JsonObject? mirror, CancellationToken ct)
        {
            var s = E2EEKeyStore.Shared.State;
            // A missing signing key, revocation or pending reset means nothing can be signed; with
            // no mirror there is also no request id to report, so the result is None rather than
            // Held.
            if (!s.Enrolled || s.DevSign is null || s.Revoked || s.ResetPending)
                return mirror is null ? Result.None
                    : Quiet(LogRequest.Parse(mirror)?.RequestId, "holding: not enrolled, revoked, or reset pending", Result.Held);

            var now = Timestamper.GetTimestamp();

            // Resume a recorded upload first: it is a transport retry of a
            // request that was already verified when it was recorded.
            var pending = s.PendingLogUpload;
            // The resume runs before the enrolment re-checks below; only the first enrolment check
            // above guards it.
            if (pending is not null)
            {
                var resumed = await ResumeAsync(pending, s, now, ct).ConfigureAwait(false);
                // ResumeAsync returns None only after dropping a too-old record, so the live
                // mirror is judged in the same tick.
                if (resumed != Result.None) return resumed;   // None = cannot resume; fall through to the mirror
            }

            var req = LogRequest.Parse(mirror);
            if (req is null) return Result.None;              // no live request - nothing to say
            if (!req.IsRequested)
                return Result.None;

            if (!SupportApi.IsConfigured)
                return Quiet(req.RequestId, "holding: this build has no support service endpoint", Result.Held);
            // Done ids come from the verified request, while rejected entries are keyed by the raw
            // signature, because an unverified request has no trusted id to remember.
            if (s.IsLogRequestDone(req.RequestId))
                return Quiet(req.RequestId, "already done - the support agent clears the mirror", Result.Ignored);
            if (s.IsLogRequestRejected(req.Sig))
                return Quiet(req.RequestId, "already rejected (the mirror did not verify) - the support agent clears the mirror", Result.Ignored);

            // Post-reset re-admission hold.
            if (s.ResetAdoptedAt is { } adopted && DateTime.UtcNow - adopted < KeyStoreState.LogRequestHoldAfterReadmission)
                return Quiet(req.RequestId, "holding: this device rejoined after an owner reset less than 72 h ago", Result.Held);

            // This tick's refresh did not reach its verdict: no local decision
            // to judge from. Fail-closed - hold.
            var outcome = E2EEManager.Shared.LastRefresh;
            // Only a refresh that reached Refreshed counts; any other outcome, including one from
            // an earlier tick, holds the request.
            if (outcome != E2EEManager.RefreshOutcome.Refreshed)
                return Quiet(req.RequestId, $"holding: the e2ee refresh did not complete this tick ({outcome})", Result.Held);

            // The refresh may have adopted a newer state: re-read the store once.
            s = E2EEKeyStore.Shared.State;
            // The state is read again because the refresh may have replaced it; the chain head is
            // needed as the signer key for the check below.
            if (s.Revoked || s.ResetPending || !s.Enrolled || s.TranslogHead is null || s.DevSign is null)
                return Quiet(req.RequestId, "holding: not enrolled on the current chain after the refresh", Result.Held);

            // The check gets the reset time and the done ids, so a request that predates the last
            // owner reset or was already answered can be ignored or rejected.
            var check = req.Check(s.TranslogHead.SignerPk, s.AccountId, s.DeviceId, now,
                s.LastResetAt, s.LogRequestDoneIds);
            switch (check.Disposition)
            {
                case LogRequest.Disposition.Ignore:
                    return Quiet(req.RequestId, "ignoring the pending logs request: " + check.Detail, Result.Ignored);
                case LogRequest.Disposition.Reject:
                    return await RejectAsync(req, check, s, ct).ConfigureAwait(false);
            }

            return await CollectAndSendAsync(check.Value!, s, now, ct).ConfigureAwait(false);
        }

        // -----------------------------------------------------------
        // The rejection path.
        // -----------------------------------------------------------
        private async Task<Result> RejectAsync(LogRequest req, LogRequest.Verdict verdict, KeyStoreState s, CancellationToken ct)
        {
            // Answer with the verified ticket and request id, or else the ones
            // the mirror carries. When neither is usable there is nothing to
            // answer; remember the request locally so it is not judged again.
            var requestId = verdict.Value?.RequestId ?? req.RequestId;
            // With no verified value the ticket is taken from the unverified canonical text, so a
            // refusal can still reach the right ticket.
            var ticket = verdict.Value?.Ticket ?? LogRequest.UnverifiedTicket(req.Canonical);
            AppLogger.Warning($"device logs: rejecting request {requestId} ({verdict.RejectReason}): {verdict.Detail}");
            LastDetail = verdict.ToString();

            // Even with nothing to answer, the request is remembered so every later tick does not
            // reject it again.
            if (requestId is null || ticket is null)
            {
                AppLogger.Warning("device logs: the mirror names no usable request id / ticket - nothing to answer; remembering it");
                MarkAnswered(req, verdict.Value);
                return Result.Rejected;
            }

            var reason = verdict.RejectReason!;
            var accountId = s.AccountId;
            var sk = s.DevSign!.PrivateKey;
            try
            {
                // The body is built in a callback taking ts, so the timestamp and signature are
                // made by the transport at send time.
                await SupportApi.Shared.PostAsync(TransportDeviceUuid(s),
                    ts => LogRequest.RejectBody(ticket, requestId, accountId, reason, ts, sk), ct).ConfigureAwait(false);
            }
            catch (SupportGoneException e)
            {
                AppLogger.Info($"device logs: request {requestId} was already finished on the server ({e.Message})");
            }
            // A Gone answer still counts as answered; other exceptions skip this and reach
            // TickAsync, so the rejection is retried next tick.
            MarkAnswered(req, verdict.Value);
            return Result.Rejected;
        }

        // -----------------------------------------------------------
        // The upload path: collect -> request-url -> PUT -> complete.
        // -----------------------------------------------------------
        private async Task<Result> CollectAndSendAsync(
            LogRequest.Value v, KeyStoreState s, long now, CancellationToken ct)
        {
            AppLogger.Info($"device logs: the account owner requested this device's logs from support ticket {v.Ticket} (request {v.RequestId}) - collecting");

            byte[] report;
            try
            {
                // A failed collection is declined with a reason instead of retried, so the support
                // agent is not left waiting on a request this device cannot fill.
                report = await _reports(v.RequestId, ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AppLogger.Error($"device logs: could not collect the report - {e}");
                // Nothing to send: decline with a reported reason so the
                // support agent learns why instead of waiting.
                return await RejectAfterCheckAsync(v, s, "collection-failed", ct).ConfigureAwait(false);
            }
            // Empty and oversized reports are refused before any upload url is asked for, so
            // nothing is marked done through the upload path.
            if (report.Length == 0)
            {
                AppLogger.Error("device logs: the report came back empty");
                return await RejectAfterCheckAsync(v, s, "collection-failed", ct).ConfigureAwait(false);
            }
            // MaxUploadBytes is 25 × 1024 × 1024, the 25 MiB limit matching the server's cap named
            // in the log line.
            if (report.Length > LogRequest.MaxUploadBytes)
            {
                AppLogger.Error($"device logs: the report is {report.Length} bytes, over the server's cap");
                return await RejectAfterCheckAsync(v, s, "too-large", ct).ConfigureAwait(false);
            }

            // SinceMs starts the seven-day retry clock; resumes copy it forward, so re-collecting
            // never extends the limit.
            var staged = new PendingLogUpload
            {
                RequestId = v.RequestId,
                Ticket = v.Ticket,
                ExpiresAt = v.ExpiresAt,
                Sha256 = LogRequest.Sha256Hex(report),
                Size = report.Length,
                Stage = "put",
                SinceMs = now,
            };
            return await SendAsync(staged, report, s, fresh: true, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The declined case: a verified request the device could not answer
        /// with a report. Send the signed reject body - the support agent
        /// learns why - and mark the request done locally.
        /// </summary>
        private async Task<Result> RejectAfterCheckAsync(LogRequest.Value v, KeyStoreState s,
            string reason, CancellationToken ct)
        {
            var accountId = s.AccountId;
            var sk = s.DevSign!.PrivateKey;
            try
            {
                // Exceptions other than Gone propagate to TickAsync, which returns Failed and
                // leaves the request unmarked, so the refusal is retried.
                await SupportApi.Shared.PostAsync(TransportDeviceUuid(s),
                    ts => LogRequest.RejectBody(v.Ticket, v.RequestId, accountId, reason, ts, sk), ct).ConfigureAwait(false);
            }
            catch (SupportGoneException e)
            {
                AppLogger.Info($"device logs: request {v.RequestId} was already finished on the server ({e.Message})");
            }
            MarkDone(v.RequestId, v.ExpiresAt);
            LastDetail = reason;
            return Result.Rejected;
        }

        /// <summary>
        /// Request-url + PUT + complete. <paramref name="fresh"/> is true only
        /// for the very first send of this request: only then is a failed
        /// upload-url request answered with Failed for a retry (otherwise it
        /// propagates), and a successful one marks the request done.
        /// </summary>
        private async Task<Result> SendAsync(PendingLogUpload p, byte[] report,
            KeyStoreState s, bool fresh, CancellationToken ct)
        {
            var accountId = s.AccountId;
            var sk = s.DevSign!.PrivateKey;
            var transportId = TransportDeviceUuid(s);

            string uploadUrl;
            try
            {
                var plan = await SupportApi.Shared.PostAsync(transportId,
                    ts => LogRequest.UploadBody(p.Ticket, p.RequestId, accountId, p.Size, ts, sk), ct).ConfigureAwait(false);
                // A missing or empty uploadUrl is made into an exception so it takes the same
                // retry or propagate path as a transport failure.
                uploadUrl = plan["uploadUrl"]?.GetValue<string>() ?? "";
                if (uploadUrl.Length == 0)
                    throw new InvalidOperationException("device_logs_upload_url answered without an uploadUrl");
            }
            catch (SupportGoneException e)
            {
                AppLogger.Info($"device logs: request {p.RequestId} is finished on the server ({e.Message}) - nothing to send");
                MarkDone(p.RequestId, p.ExpiresAt);
                ClearPending();
                LastDetail = e.Message;
                return Result.Gone;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Only the first send returns Failed here; on a resume the error goes up to
                // ResumeAsync, which logs it and also returns Failed.
                if (fresh)
                {
                    // Retry next tick: nothing has been sent against this request yet.
                    AppLogger.Warning($"device logs: device_logs_upload_url failed ({e.Message}) - retrying on the next tick");
                    LastDetail = e.Message;
                    return Result.Failed;
                }
                // Once the request is marked done, the pending record is now the only way left to
                // finish it.
                throw;
            }

            // The request-url answered: the request is finished here whatever happens next.
            if (fresh) MarkDone(p.RequestId, p.ExpiresAt);

            // Persist before the body leaves the device so a crash mid-upload is recoverable.
            SavePending(p);

            try
            {
                // A failed PUT leaves the record at stage "put", so the next tick re-collects the
                // report and asks for a new url.
                await SupportApi.Shared.PutPresignedAsync(uploadUrl, report, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                AppLogger.Warning($"device logs: the upload PUT failed ({e.Message}) - retrying on the next tick");
                LastDetail = e.Message;
                return Result.Failed;
            }

            // Saved at stage "complete" before the complete call, so a crash after the bytes
            // landed only repeats complete and does not upload again.
            p = p.AtStage("complete");
            SavePending(p);
            return await CompleteAsync(p, s, ct).ConfigureAwait(false);
        }

        /// <summary>device_logs_complete with the already-computed sha/size.</summary>
        private async Task<Result> CompleteAsync(PendingLogUpload p, KeyStoreState s, CancellationToken ct)
        {
            var accountId = s.AccountId;
            var sk = s.DevSign!.PrivateKey;
            try
            {
                var done = await SupportApi.Shared.PostAsync(TransportDeviceUuid(s),
                    ts => LogRequest.CompleteBody(p.Ticket, p.RequestId, accountId, p.Sha256, p.Size, ts, sk), ct).ConfigureAwait(false);
                // Cleared only after the server acknowledges complete; any other failure keeps the
                // record for the next tick.
                ClearPending();
                var attachment = done["attachmentId"]?.ToString() ?? "n/a";
                AppLogger.Info($"logs sent to {BrandSettings.DisplayName} support at the account owner's request (ticket {p.Ticket}, request {p.RequestId}, {p.Size} bytes, attachment {attachment})");
                LastDetail = $"ticket {p.Ticket}, {p.Size} bytes";
                return Result.Sent;
            }
            catch (SupportGoneException e)
            {
                // Unrecoverable for THIS request.
                AppLogger.Warning($"device logs: the upload was not accepted - request {p.RequestId} is finished on the server ({e.Message})");
                ClearPending();
                LastDetail = e.Message;
                return Result.Gone;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The bytes landed but complete failed: the pending record stays
                // at the complete stage and is retried.
                AppLogger.Warning($"device logs: device_logs_complete failed ({e.Message}) - retrying on the next tick");
                LastDetail = e.Message;
                return Result.Failed;
            }
        }

        /// <summary>Continues a recorded upload from its persisted stage.</summary>
        private async Task<Result> ResumeAsync(PendingLogUpload pending, KeyStoreState s, long now, CancellationToken ct)
        {
            var maxAgeMs = (long)PendingMaxAge.TotalMilliseconds;
            // The second test drops records dated more than seven days in the future, such as
            // after a clock jump back; a record at 8 days old is dropped, one at 6 days is kept.
            if (now - pending.SinceMs > maxAgeMs || now < pending.SinceMs - maxAgeMs)
            {
                AppLogger.Warning($"device logs: giving up on the unfinished upload for request {pending.RequestId} (too old)");
                ClearPending();
                return Result.None;
            }
            if (!SupportApi.IsConfigured)
                return Quiet(pending.RequestId, "holding the unfinished upload: no support service endpoint", Result.Held);

            // At stage "complete" the bytes were already accepted, so only the complete call is
            // repeated, with the stored sha and size.
            if (pending.Stage == "complete")
                return await CompleteAsync(pending, s, ct).ConfigureAwait(false);

            // The PUT stage: re-collect the report and send it with the
            // recomputed sha/size.
            byte[] report;
            try
            {
                // The report is built again because only its hash and size were persisted, not the
                // bytes; the new bytes may differ, so hash and size are recomputed.
                report = await _reports(pending.RequestId, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                AppLogger.Warning($"device logs: could not re-collect the report for the retry - {e.Message}");
                return Result.Failed;
            }
            // Unlike the first attempt, an unusable re-collection sends no refusal; the record is
            // dropped and the request was already marked done when its url was first granted.
            if (report.Length == 0 || report.Length > LogRequest.MaxUploadBytes)
            {
                AppLogger.Warning($"device logs: the re-collected report is unusable ({report.Length} bytes) - giving up on the retry");
                ClearPending();
                return Result.Failed;
            }

            var staged = new PendingLogUpload
            {
                RequestId = pending.RequestId,
                Ticket = pending.Ticket,
                ExpiresAt = pending.ExpiresAt,
                Sha256 = LogRequest.Sha256Hex(report),
                Size = report.Length,
                Stage = "put",
                SinceMs = pending.SinceMs,
            };
            try
            {
                return await SendAsync(staged, report, s, fresh: false, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                AppLogger.Warning($"device logs: retrying the upload failed ({e.Message}) - again on the next tick");
                LastDetail = e.Message;
                return Result.Failed;
            }
        }

        // -----------------------------------------------------------------
        // Local state.
        // -----------------------------------------------------------------

        /// <summary>
        /// The transport device id: the enrolment device id, falling back to
        /// the settings device UUID.
        /// </summary>
        private static string TransportDeviceUuid(KeyStoreState s)
            => s.DeviceId ?? GlobalSettings.GetDeviceUUID()
               ?? throw new InvalidOperationException("no device UUID");

        /// <summary>
        /// An entry stores expiresAt, so the done list can be pruned once a request could no longer
        /// verify anyway.
        /// </summary>
        private static void MarkDone(string? requestId, long expiresAt)
        {
            if (requestId is null) return;
            var now = Timestamper.GetTimestamp();
            E2EEKeyStore.Shared.Update(st => st.MarkLogRequestDone(requestId, expiresAt, now));
        }

        private static void MarkAnswered(LogRequest req, LogRequest.Value? verified)
        {
            if (verified is not null)
            {
                MarkDone(verified.RequestId, verified.ExpiresAt);
                return;
            }
            // With no verified value and no signature there is nothing stable to key on, so
            // nothing is stored.
            if (string.IsNullOrEmpty(req.Sig)) return;
            var sig = req.Sig;
            E2EEKeyStore.Shared.Update(st => st.MarkLogRequestRejected(sig));
        }

        private static void SavePending(PendingLogUpload p)
            => E2EEKeyStore.Shared.Update(st => st.PendingLogUpload = p);

        private static void ClearPending()
            => E2EEKeyStore.Shared.Update(st => st.PendingLogUpload = null);

        /// <summary>Per-request logging discipline: state it once, then only on change.</summary>
        private string? _lastQuietRequestId;
        private string? _lastQuietDetail;

        /// <summary>
        /// An Info line is written only when the request id or the detail changes, so a request
        /// held tick after tick logs once; a null id always logs.
        /// </summary>
        private Result Quiet(string? requestId, string detail, Result result)
        {
            if (requestId is null || requestId != _lastQuietRequestId || detail != _lastQuietDetail)
            {
                AppLogger.Info($"device logs: {detail} (request {requestId ?? "?"})");
                _lastQuietRequestId = requestId;
                _lastQuietDetail = detail;
            }
            LastDetail = detail;
            return result;
        }
    }
}
