namespace Torderio.App.SmokeTest;

using System.Text;
using System.Text.Json.Nodes;
using Torderio.App.Backend;
using Torderio.App.Diagnostics;
using Torderio.App.E2EE;
using Torderio.App.Support;

//
// Console checks for support logs: the device-logs formats against a vectors file, the report
// saved to a file, one tick of the owner-requested logs flow and a report sent to a ticket.
//
// The vectors file (nc1-device-logs-vectors.json; the backend stand-in writes one through its owner
// call log-request-vectors) is one JSON object:
//   kind        "nc1-device-logs-vectors", version 1
//   ownerKey    {signPk, signSk}  the owner's Ed25519 identity key (base64; sk in libsodium's 64-byte form)
//   deviceKey   {signPk, signSk}  the device's Ed25519 signing key
//   request     {value, canonical, sig}  the owner's signed request: value {kind "device-logs-to-ticket",
//               accountId, deviceId, requestId, requestedAt, expiresAt, ticket}, canonical its JCS string,
//               sig the owner's detached signature over the canonical's UTF-8 bytes
//   deviceWrites [{action, inputs, canonical, devSig}]  one per device write, action "upload",
//               "complete", "reject" or "attest"; inputs the fields its canonical signs (accountId,
//               requestId, size, sha256, reason, deviceId, ts as LogRequest's builders take them),
//               devSig the device's signature over the canonical
//
public static class DeviceLogsSmokeTest
{
   //
   // Recomputes every canonical with LogRequest's builders and every signature with the keys the
   // file carries, verifies them, and runs LogRequest.Check's verdicts on the owner's request.
   //
   public static int CheckVectors(string path, Action<string> outp, Func<string, int> fail)
   {
      if (!File.Exists(path))
         return fail($"no vectors file at {path}");

      JsonObject v = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("the vectors file is not a JSON object");
      List<string> failures = [];

      string ownerPk = Str(v["ownerKey"], "signPk");
      byte[] ownerSk = Convert.FromBase64String(Str(v["ownerKey"], "signSk"));
      string devicePk = Str(v["deviceKey"], "signPk");
      byte[] deviceSk = Convert.FromBase64String(Str(v["deviceKey"], "signSk"));
      JsonObject request = v["request"] as JsonObject ?? throw new InvalidDataException("no request");
      JsonObject value = request["value"] as JsonObject ?? throw new InvalidDataException("no request value");
      string canonical = Str(request, "canonical");
      string sig = Str(request, "sig");
      string accountId = Str(value, "accountId");
      string deviceId = Str(value, "deviceId");
      string requestId = Str(value, "requestId");
      string ticket = Str(value, "ticket");
      long requestedAt = Num(value, "requestedAt");
      long expiresAt = Num(value, "expiresAt");

      outp($"vectors: {path} (request {requestId}, {(v["deviceWrites"] as JsonArray)?.Count ?? 0} device writes)");

      //
      // -- The owner's request --
      //
      check("request: canonical is the JCS of its value", Jcs.CanonicalizeToString(value) == canonical);
      check("request: the owner's signature verifies", LogRequest.VerifySignature(canonical, sig, ownerPk));
      check("request: signing again with the owner's key gives the same signature", LogRequest.Sign(canonical, ownerSk) == sig);
      check("request: a changed canonical does not verify", !LogRequest.VerifySignature(canonical.Replace(requestId, requestId + "0"), sig, ownerPk));

      LogRequest mirror = LogRequest.Parse(new JsonObject { ["requestId"] = requestId, ["canonical"] = canonical, ["sig"] = sig, ["state"] = LogRequest.StateRequested })!;
      LogRequest.Verdict accepted = mirror.Check(ownerPk, accountId, deviceId, requestedAt + 60_000, null, null);
      check($"request: accepted for its device while valid ({accepted})", accepted.Disposition == LogRequest.Disposition.Accept
         && accepted.Value is { Kind: LogRequest.Kind } val && val.RequestId == requestId && val.Ticket == ticket && val.ExpiresAt == expiresAt);
      check("request: under another key it is rejected as bad-signature",
         mirror.Check(devicePk, accountId, deviceId, requestedAt + 60_000, null, null).RejectReason == LogRequest.ReasonBadSignature);
      check("request: at its expiry it is rejected as stale",
         mirror.Check(ownerPk, accountId, deviceId, expiresAt, null, null).RejectReason == LogRequest.ReasonStale);
      check("request: for another device it is ignored",
         mirror.Check(ownerPk, accountId, deviceId + "-other", requestedAt + 60_000, null, null).Disposition == LogRequest.Disposition.Ignore);
      check("request: signed before the last reset it is ignored",
         mirror.Check(ownerPk, accountId, deviceId, requestedAt + 60_000, requestedAt + 1, null).Disposition == LogRequest.Disposition.Ignore);
      check("request: once done it is ignored",
         mirror.Check(ownerPk, accountId, deviceId, requestedAt + 60_000, null, [requestId]).Disposition == LogRequest.Disposition.Ignore);

      //
      // -- The device's writes --
      //
      foreach (JsonObject write in (v["deviceWrites"] as JsonArray ?? []).OfType<JsonObject>())
      {
         string action = Str(write, "action");
         JsonObject inputs = write["inputs"] as JsonObject ?? throw new InvalidDataException($"{action}: no inputs");
         string devSig = Str(write, "devSig");
         long ts = Num(inputs, "ts");
         (string? built, JsonObject? body) = action switch
         {
            "upload" => (LogRequest.UploadCanonical(Str(inputs, "accountId"), Str(inputs, "requestId"), Num(inputs, "size"), ts),
               LogRequest.UploadBody(ticket, Str(inputs, "requestId"), Str(inputs, "accountId"), Num(inputs, "size"), ts, deviceSk)),
            "complete" => (LogRequest.CompleteCanonical(Str(inputs, "accountId"), Str(inputs, "requestId"), Str(inputs, "sha256"), Num(inputs, "size"), ts),
               LogRequest.CompleteBody(ticket, Str(inputs, "requestId"), Str(inputs, "accountId"), Str(inputs, "sha256"), Num(inputs, "size"), ts, deviceSk)),
            "reject" => (LogRequest.RejectCanonical(Str(inputs, "accountId"), Str(inputs, "requestId"), Str(inputs, "reason"), ts),
               LogRequest.RejectBody(ticket, Str(inputs, "requestId"), Str(inputs, "accountId"), Str(inputs, "reason"), ts, deviceSk)),
            "attest" => (LogRequest.AttestCanonical(Str(inputs, "accountId"), Str(inputs, "deviceId"), Str(inputs, "sha256"), Num(inputs, "size"), ts),
               LogRequest.Attestation(Str(inputs, "accountId"), Str(inputs, "deviceId"), Str(inputs, "sha256"), Num(inputs, "size"), ts, deviceSk)),
            _ => (null, null),
         };
         if (built is null || body is null)
         {
            check($"{action}: a known device write", false);
            continue;
         }
         check($"{action}: LogRequest builds the same canonical", built == Str(write, "canonical"));
         check($"{action}: the device's signature verifies", LogRequest.VerifySignature(built, devSig, devicePk));
         check($"{action}: signing again with the device key gives the same signature", LogRequest.Sign(built, deviceSk) == devSig);
         check($"{action}: the wire body carries that signature", body["devSig"]?.GetValue<string>() == devSig);
      }

      if (failures.Count > 0)
         return fail($"{failures.Count} device-logs vector check(s) failed");

      outp("device-logs vectors: all checks passed");
      return 0;

      // Failures are collected, so every check runs and reports.
      void check(string name, bool ok)
      {
         outp((ok ? "ok  " : "FAIL") + " " + name);

         if (!ok)
            failures.Add(name);
      }
   }

   //
   // Builds the report the support actions send and saves it at path; prints its size, hash and
   // section titles.
   //
   public static async Task<int> RunReportAsync(string path, Action<string> outp, Func<string, int> fail)
   {
      byte[] bytes = await DeviceLogReport.BuildAsync().ConfigureAwait(false);
      await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
      string text = Encoding.UTF8.GetString(bytes);

      outp($"report: {Path.GetFullPath(path)} ({bytes.Length} bytes, sha256 {LogRequest.Sha256Hex(bytes)})");
      foreach (string line in text.Split('\n').Where(l => l.StartsWith("=== ", StringComparison.Ordinal)))
         outp("  " + line);

      if (!text.StartsWith(DeviceLogReport.ManifestHeader, StringComparison.Ordinal))
         return fail("the report does not start with its manifest");
      if (bytes.Length > DeviceLogReport.BudgetBytes)
         return fail($"the report is over its {DeviceLogReport.BudgetBytes} byte budget");
      return 0;
   }

   //
   // One pass of the owner-requested logs flow as the refresh tick runs it (the e2ee-tick cycle: the
   // account GET carrying the owner's request, the key refresh, then the flow), and the upload it
   // left pending, if any.
   //
   public static async Task<int> RunTickAsync(Action<string> outp, Func<string, int> fail)
   {
      int code = await E2EESmokeTest.RunTickAsync(outp, fail).ConfigureAwait(false);
      PendingLogUpload? pending = E2EEKeyStore.Shared.State.PendingLogUpload;
      outp($"pending upload: {(pending is null ? "none" : pending.RequestId + "@" + pending.Stage)}");
      return code;
   }

   //
   // Lists this device's open tickets, then sends the report to the one created at createdAt, or to
   // a new ticket described by message when createdAt is null.
   //
   public static async Task<int> RunSendAsync(string? createdAt, string message, Action<string> outp, Func<string, int> fail)
   {
      if (!SupportApi.IsConfigured)
         return fail("this build has no support service endpoint");

      IReadOnlyList<DeviceLogsSupport.Ticket> open = await DeviceLogsSupport.ListOpenTicketsAsync().ConfigureAwait(false);
      outp($"open tickets: {open.Count}");
      foreach (DeviceLogsSupport.Ticket t in open)
         outp($"  {t.CreatedAt}  {t.Label}");

      try
      {
         DeviceLogsSupport.Sent sent = await DeviceLogsSupport.SendAsync(createdAt, message).ConfigureAwait(false);
         outp($"sent: ticket {sent.CreatedAt ?? "?"}{(sent.NewTicket ? " (new)" : "")}, {sent.FileName}, {sent.Size} bytes, {(sent.Verified ? "attested" : "unverified")}");
         outp($"link: {sent.TicketUri?.ToString() ?? "-"}");
         outp($"service: {sent.Message ?? "-"}");
         return 0;
      }
      catch (SupportRefusedException e)
      {
         return fail($"the support service refused ({e.Status}{(e.IsDailyLimit ? ", daily limit" : "")}): {e.ServerMessage}");
      }
   }

   private static string Str(JsonNode? o, string name)
      => o?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : throw new InvalidDataException($"missing string '{name}'");

   private static long Num(JsonNode? o, string name)
      => o?[name] is JsonValue v && v.TryGetValue(out long l) ? l : throw new InvalidDataException($"missing integer '{name}'");
}
