namespace Torderio.App.SmokeTest;

using System.Text.Json.Nodes;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.DataSync;
using Torderio.App.E2EE;
using Torderio.App.Loop.Subscribers;
using Torderio.App.Settings;
using Torderio.App.Utils;

//
// The e2ee console commands: the offline self-test of the formats and the test vectors
// (E2EESmokeTest.Formats.cs), and the device's own E2EE steps against the account's services —
// register, enroll, status, refresh, tick, upload and the reset check. Output goes through the
// caller's callback; a failure returns whatever fail returns.
//
public static partial class E2EESmokeTest
{
   /// <summary>
   /// Same name the full smoke run gives the device, so both show alike in the owner's device list.
   /// </summary>
   private static string SmokeDeviceName => "torderio-windows smoke test (" + Environment.MachineName + ")";

   private static readonly HttpClient Storage = new() { Timeout = TimeSpan.FromSeconds(60) };

   //
   // One device-add request carrying this device's E2EE signing key (created on first use, kept
   // after). Signs up a device account first when none is stored, the way registration does.
   //
   public static async Task<int> RunRegisterAsync(string email, Action<string> outp, Func<string, int> fail)
   {
      if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
      {
         outp($"no stored device account — signing up for {email}");
         await CognitoSession.Shared.SignUpAnonymousDeviceAsync(email).ConfigureAwait(false);
      }
      string deviceUuid = GlobalSettings.GetDeviceUUID() ?? throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);

      EnrollmentInfo info = E2EEManager.Shared.BeginOrResumeEnrollment();
      outp($"deviceUUID={deviceUuid} devSignPk={info.DevSignPk}");

      bool accepted = await AwsCommunicator.Shared.AddDeviceToAccountAsync(email, GlobalSettings.GetDeviceName() ?? SmokeDeviceName, deviceUuid).ConfigureAwait(false);
      // A request the account took proves it registers devices by announce-and-request.
      if (accepted)
         E2EEManager.Shared.NoteEnrollmentPostedNc1();

      AddDeviceResponse device = await AwsCommunicator.Shared.WasNewDeviceApprovedAsync(email, deviceUuid).ConfigureAwait(false);
      outp($"device add: {(device.Granted ? "granted" : device.Rejected || !accepted ? "rejected" : device.Pending ? "pending" : "unknown")}");
      EnrollmentPollResponse? enrollment = await PollEnrollmentOrNullAsync(email, deviceUuid).ConfigureAwait(false);
      outp($"enrollment request: {enrollment?.State ?? "none"}{(enrollment?.RequestId is { } id ? " requestId=" + id : "")}");
      outp($"registration scheme: {E2EEManager.Shared.RegistrationScheme}");

      return accepted ? 0 : fail("the account refused to add this device");
   }

   //
   // Waits for the owner to approve this device's enrollment request, then verifies the device list
   // and member list against the account's chain and stores the keys. Settings come first, as in
   // registration: they carry the E2EE account id and the reset advert enrollment reads.
   //
   public static async Task<int> RunEnrollAsync(string email, Action<string> outp, Func<string, int> fail)
   {
      if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
         return fail("Not signed in and no stored credentials. Run e2ee-register first.");
      string deviceUuid = GlobalSettings.GetDeviceUUID() ?? throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);

      EnrollmentInfo info = E2EEManager.Shared.BeginOrResumeEnrollment();
      outp($"Polling the enrollment request every 5s for deviceUUID={deviceUuid} (devSignPk={info.DevSignPk}). Approve it on the dashboard.");
      // The same 10-minute window the approval poll gives the owner.
      DateTime deadline = DateTime.UtcNow.AddMinutes(10);
      while (true)
      {
         EnrollmentPollResponse? poll = await PollEnrollmentOrNullAsync(email, deviceUuid).ConfigureAwait(false);
         if (poll is null)
            return fail("No enrollment request for this device. Run e2ee-register first.");
         if (poll.State == "rejected")
            return fail("The owner rejected this device's enrollment request.");
         if (poll.State != "pending")
         {
            outp($"enrollment request {poll.State}");
            break;
         }
         if (DateTime.UtcNow >= deadline)
            return fail("Enrollment polling timed out after 10 min.");
         outp("  pending...");
         await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
      }

      // As registration completes: settings, then the verified lists and keys; the device then counts
      // as registered for the app's loop.
      await SessionManager.Shared.CompleteRegistrationAsync(email, GlobalSettings.GetDeviceName() ?? SmokeDeviceName, deviceUuid).ConfigureAwait(false);

      KeyStoreState s = E2EEKeyStore.Shared.State;
      outp($"enrolled: accountId={s.AccountId} deviceId={s.DeviceId} epoch={s.KeyEpoch} head seq={s.TranslogHead?.Seq} devices={s.ActiveDeviceCount}");
      return 0;
   }

   //
   // The key store as stored and the manager's view of it; nothing is fetched.
   //
   public static Task<int> RunStatusAsync(Action<string> outp, Func<string, int> fail)
   {
      KeyStoreState s = E2EEKeyStore.Shared.State;
      E2EEManager m = E2EEManager.Shared;
      outp($"key store: {E2EEKeyStore.FilePath} exists={File.Exists(E2EEKeyStore.FilePath)} v{s.V}");
      outp($"  devSignPk={s.DevSign?.Pk ?? "none"} enrolled={s.Enrolled} revoked={s.Revoked}");
      outp($"  email={s.Email ?? "none"} accountId={s.AccountId ?? "none"} deviceId={s.DeviceId ?? "none"}");
      outp($"  epoch={s.KeyEpoch?.ToString() ?? "none"} epochPk={(s.EpochPk is { } pk ? SodiumEnvelope.KeyHashOf(Convert.FromBase64String(pk)) + " (hash)" : "none")} activeDevices={s.ActiveDeviceCount}");
      outp($"  head={(s.TranslogHead is { } h ? $"seq {h.Seq} {h.Hash}" : "none")} retained={s.TranslogEntries?.Count.ToString() ?? "none"} lastFullRefresh={s.LastFullRefreshUtc?.ToString("O") ?? "never"}");
      outp($"  identityVersion={s.IdentityVersion?.ToString() ?? "none"} lastResetAt={m.LastResetAtUtc?.ToString("O") ?? "none"} resetPending={s.ResetPending} resetRejected={s.ResetRejected} resetAdoptedAt={s.ResetAdoptedAt?.ToString("O") ?? "none"} noticeDismissed={s.ResetNoticeDismissed}");
      outp($"  logRequestsDone={s.LogRequestsDone?.Count ?? 0} logRequestsRejected={s.LogRequestsRejected?.Count ?? 0} pendingLogUpload={(s.PendingLogUpload is { } p ? $"{p.RequestId} at {p.Stage}" : "none")}");
      outp($"manager: enabled={m.IsEnabled} uploadsHeld={m.UploadsHeld} resetNoticeVisible={m.ResetNoticeVisible} lastRefresh={m.LastRefresh} scheme={m.RegistrationScheme} pendingEnrollment={m.PendingEnrollment?.DevSignPk ?? "none"}");
      return Task.FromResult(0);
   }

   //
   // One key refresh: the chain from the pinned head on, the device list and the member list.
   //
   public static async Task<int> RunRefreshAsync(Action<string> outp, Func<string, int> fail)
   {
      if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
         return fail("Not signed in and no stored credentials.");
      E2EEManager m = E2EEManager.Shared;
      await m.RefreshKeysAsync().ConfigureAwait(false);
      KeyStoreState s = E2EEKeyStore.Shared.State;
      outp($"refresh: {m.LastRefresh} epoch={s.KeyEpoch?.ToString() ?? "none"} head seq={s.TranslogHead?.Seq.ToString() ?? "none"} activeDevices={s.ActiveDeviceCount} revoked={s.Revoked} resetPending={s.ResetPending}");
      return m.LastRefresh == E2EEManager.RefreshOutcome.Failed ? fail("key refresh failed (the app log says why)") : 0;
   }

   //
   // The account GET (which carries the reset marker), then the dashboard's "Check Encryption Now".
   //
   public static async Task<int> RunCheckAsync(Action<string> outp, Func<string, int> fail)
   {
      if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
         return fail("Not signed in and no stored credentials.");
      AccountRefreshOutcome account = await SessionManager.Shared.RefreshAccountSettingsAsync().ConfigureAwait(false);
      outp($"account refresh: {account}");
      if (account == AccountRefreshOutcome.DeviceRemoved)
         return fail("This device was removed from the account.");

      E2EEManager m = E2EEManager.Shared;
      await m.CheckResetNowAsync().ConfigureAwait(false);
      outp($"resetPending={m.IsResetPending} resetRejected={m.IsResetRejected} uploadsHeld={m.UploadsHeld} lastResetAt={m.LastResetAtUtc?.ToString("O") ?? "none"} resetNoticeVisible={m.ResetNoticeVisible}");
      return 0;
   }

   //
   // Seals a synthetic screenshot to the current epoch, checks the envelopes the way a reader would
   // (format and this device's signature) and sends them through presigned upload URLs.
   //
   public static async Task<int> RunUploadAsync(Action<string> outp, Func<string, int> fail)
   {
      E2EEManager m = E2EEManager.Shared;
      if (m.UploadsHeld)
         return fail("Uploads are held: the account's encryption was reset and this device is not re-admitted yet (e2ee-check).");
      if (!m.IsEnabled)
         return fail("E2EE is not enabled on this device (e2ee-enroll).");
      if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
         return fail("Not signed in and no stored credentials.");

      KeyStoreState s = E2EEKeyStore.Shared.State;
      string recordId = Guid.NewGuid().ToString();
      byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xD9];     // minimal JPEG start/end markers
      byte[] image = m.EncryptBlob(jpeg, recordId, "image");
      byte[] thumbnail = m.EncryptBlob(jpeg, recordId, "thumbnail");
      string appName = m.EncryptString("Torderio smoke test", recordId, "appName");

      List<string> failures = [];
      check("image", image);
      check("thumbnail", thumbnail);
      check("appName", Convert.FromBase64String(appName));
      if (failures.Count > 0)
         return fail($"{failures.Count} sealed field(s) did not check out");

      var item = new ImagesItem
      {
         ItemIdentifier = recordId,
         ImageRatio = 1.0,
         TakenAt = Timestamper.GetTimestamp(),
         ImageData = image,
         ThumbnailData = thumbnail,
         Duration = 100,
         AppName = appName,
      };
      List<DecodablePresignedUrlResponse> urls = await AwsCommunicator.Shared.GetPresignedUrlsAsync([item]).ConfigureAwait(false);
      if (urls.Count == 0)
         return fail("Empty presigned URL response.");
      DecodablePresignedUrlResponse url = urls[0];
      foreach ((string name, string target, byte[] body) in new[] { ("image", url.Url, image), ("thumbnail", url.ThumbnailUrl, thumbnail) })
      {
         using HttpResponseMessage put = await Storage.PutAsync(target, new ByteArrayContent(body)).ConfigureAwait(false);
         if (!put.IsSuccessStatusCode)
            return fail($"{name} upload answered {(int)put.StatusCode}");
         outp($"uploaded {name}: {body.Length} bytes");
      }
      outp($"record {recordId} sealed to epoch {s.KeyEpoch} and uploaded");
      return 0;

      void check(string field, byte[] envelope)
      {
         ParsedEnvelope parsed = SodiumEnvelope.Parse(envelope);
         EnvelopeAad aad = parsed.Aad;
         bool ok = SodiumEnvelope.Verify(parsed, s.DevSign!.PublicKey)
            && aad.AccountId == s.AccountId && aad.DeviceId == s.DeviceId && aad.Epoch == s.KeyEpoch
            && aad.RecordId == recordId && aad.Field == field;
         outp((ok ? "ok  " : "FAIL") + $" sealed {field}: {envelope.Length} bytes, epoch {aad.Epoch}, signed by this device");
         if (!ok)
            failures.Add(field);
      }
   }

   //
   // One run of the settings-refresh cycle the app's loop runs every 15 minutes: the account GET
   // (feeding the E2EE adverts), the key refresh and the device-logs request flow.
   //
   public static async Task<int> RunTickAsync(Action<string> outp, Func<string, int> fail)
   {
      // The subscriber passes silently over an unregistered device.
      if (SessionManager.Shared.State != AuthState.Session)
         return fail("This device is not registered (e2ee-enroll).");
      // Only the primary instance refreshes keys; the election is decided first, as the loop does.
      PrimaryInstance.WaitForElection(TimeSpan.FromSeconds(6));
      outp($"primary instance: {PrimaryInstance.IsPrimary}");

      await new RefreshSettingsSubscriber().Action(CancellationToken.None).ConfigureAwait(false);

      E2EEManager m = E2EEManager.Shared;
      KeyStoreState s = E2EEKeyStore.Shared.State;
      outp($"key refresh: {m.LastRefresh} epoch={s.KeyEpoch?.ToString() ?? "none"} head seq={s.TranslogHead?.Seq.ToString() ?? "none"} activeDevices={s.ActiveDeviceCount} uploadsHeld={m.UploadsHeld}");
      outp($"log request: {LogRequest.Parse(m.LogRequestMirror)?.ToString() ?? "none"}");
      outp($"result: {LogRequestFlow.Shared.LastResult}");
      outp($"detail: {LogRequestFlow.Shared.LastDetail ?? "-"}");
      return m.LastRefresh == E2EEManager.RefreshOutcome.Failed || LogRequestFlow.Shared.LastResult == LogRequestFlow.Result.Failed
         ? fail("the refresh cycle failed (the app log says why)")
         : 0;
   }

   /// <summary>This device's enrollment request, or null when it has none (404).</summary>
   private static async Task<EnrollmentPollResponse?> PollEnrollmentOrNullAsync(string email, string deviceUuid)
   {
      try
      {
         return await AwsCommunicator.Shared.PollEnrollmentAsync(email, deviceUuid, default).ConfigureAwait(false);
      }
      catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
      {
         return null;
      }
   }
}
