namespace Torderio.App.Support
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Text.Json.Nodes;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Threading.Tasks;
  using Backend;
  using Brand;
  using Diagnostics;
  using E2EE;
  using Logging;
  using Settings;
  using Utils;

  /// <summary>
  /// Device log reports filed as support tickets on the device's alt account.
  /// </summary>
  public static class DeviceLogsSupport
  {
    public sealed class DeviceNotRegisteredException : InvalidOperationException
    {
      public DeviceNotRegisteredException() : base("This device is not registered.") { }
    }

    public sealed record Ticket(string CreatedAt, string Subject, string Status, string? UpdatedAt)
    {
      public string Label
      {
        get
        {
          // UpdatedAt wins when present; an unparsable stamp is shown as the raw string.
          var when = UpdatedAt ?? CreatedAt;
          if (DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
          {
            when = dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
          }
          var subject = string.IsNullOrWhiteSpace(Subject) ? "(no subject)" : Subject.Trim();
          return $"{subject}  ·  {Status}, {when}";
        }
      }
    }

    public sealed record Sent(string? AltAccountId, string? CreatedAt, bool NewTicket, string FileName, long Size, bool Verified, string? Message)
    {
      /// <summary>
      /// Null unless both the alt account and the ticket stamp are non-empty; both are escaped as
      /// path segments.
      /// </summary>
      public Uri? TicketUri =>
          AltAccountId?.Length > 0 && CreatedAt?.Length > 0
              ? new Uri($"{BrandSettings.WebAppUrl}/support/{Uri.EscapeDataString(AltAccountId)}/{Uri.EscapeDataString(CreatedAt)}")
              : null;
    }

    /// <summary>The source tag stamped on device log uploads and ticket actions.</summary>
    public const string Source = "device-logs";

    /// <summary>This device's unresolved support tickets, most recently updated first.</summary>
    public static async Task<IReadOnlyList<Ticket>> ListOpenTicketsAsync(CancellationToken ct = default)
    {
      var deviceUuid = RequireDeviceUuid();
      var json = await SupportApi.Shared.PostAsync(deviceUuid, new JsonObject { ["action"] = "list_tickets" }, ct).ConfigureAwait(false);
      var tickets = new List<Ticket>();
      if (json["tickets"] is JsonArray arr)
      {
        foreach (var node in arr)
        {
          if (node is not JsonObject o) continue;
          var status = Str(o, "status");
          if (status == "closed") continue;            // a closed ticket is resolved, not open
          var created = Str(o, "createdAt");
          // createdAt identifies the ticket in send_message and links, so entries without one are
          // dropped.
          if (string.IsNullOrEmpty(created)) continue;
          tickets.Add(new Ticket(created, Str(o, "subject") ?? "", status ?? "", Str(o, "updatedAt")));
        }
      }
      // Newest first by UpdatedAt, falling back to CreatedAt; ordinal string order matches time
      // order only for same-format ISO-8601 stamps.
      tickets.Sort((a, b) => String.CompareOrdinal(b.UpdatedAt ?? b.CreatedAt, a.UpdatedAt ?? a.CreatedAt));   // ISO-8601 sorts lexically
      return tickets;
    }

    /// <summary>
    /// The report's upload file name: the sanitized device name plus the UTC day of <paramref name="nowMs"/>.
    /// </summary>
    public static string UploadFileName(string deviceName, long nowMs)
    {
      // The day is UTC, so a report sent late in the evening locally can carry the next day's
      // date.
      var day = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      var name = deviceName?.Trim() ?? "";
      // Quotes are removed rather than replaced, so a possessive stays one word instead of gaining
      // a dash.
      name = Regex.Replace(name, "['\"‘’]", "");        // possessives: Peter’s -> Peters
      name = Regex.Replace(name, @"[^A-Za-z0-9._-]+", "-");
      // Trimming dashes happens before the empty check, so a name of only symbols falls back to
      // the brand default.
      name = Regex.Replace(name, @"^-+|-+$", "");
      if (name.Length == 0) name = BrandSettings.Name + "-device";
      // Capped at 60 characters before the suffix; the cut can leave a trailing dash.
      if (name.Length > 60) name = name[..60];
      return $"{name}-logs-{day}.txt";
    }

    /// <summary>
    /// Build a device-log report and attach it to a support ticket under this device's alt account.
    /// With <paramref name="createdAt"/> null a new ticket is filed — the description is then required; with one set the report is appended to that ticket.
    /// The attachment is attested only when E2EE is enabled and the device's signing key is known.
    /// </summary>
    public static async Task<Sent> SendAsync(string? createdAt, string? message, CancellationToken ct = default)
    {
      var newTicket = string.IsNullOrEmpty(createdAt);
      var text = (message ?? "").Trim();
      // The description check runs before any network or report work, so an empty new ticket fails
      // fast.
      if (newTicket && text.Length == 0)
        throw new ArgumentException("A description of the problem is required for a new ticket.");
      if (!SupportApi.IsConfigured)
        throw new InvalidOperationException("The support service is not available in this build.");

      var deviceUuid = RequireDeviceUuid();

      var bytes = await DeviceLogReport.BuildAsync(ct: ct).ConfigureAwait(false);
      // Size is checked locally against the 1 byte to 25 MB range the service accepts; 25 MB is
      // 26,214,400 bytes.
      if (bytes.Length == 0 || bytes.Length > LogRequest.MaxUploadBytes)
        throw new IOException($"The report is {bytes.Length} bytes; the support service accepts 1 byte to 25 MB.");
      // The hash is taken over exactly the bytes uploaded, so the attestation covers what storage
      // holds.
      var sha256 = LogRequest.Sha256Hex(bytes);
      const string contentType = "text/plain";
      var fileName = UploadFileName(GlobalSettings.GetDeviceName(), Timestamper.GetTimestamp());

      // 1. A presigned PUT target for the report.
      var started = await SupportApi.Shared.PostAsync(deviceUuid, new JsonObject
      {
        ["action"] = "get_upload_url",
        ["filename"] = fileName,
        ["contentType"] = contentType,
        ["size"] = bytes.Length,
        ["source"] = Source,
      }.With(o => { if (!newTicket) o["createdAt"] = createdAt; }), ct).ConfigureAwait(false);
      var uploadUrl = Str(started, "uploadUrl");
      if (string.IsNullOrEmpty(uploadUrl) || started["attachment"] is not JsonObject attachment)
        throw new IOException("get_upload_url answered without an upload URL.");
      // The server's file name is reported back to the caller instead of the local one.
      var fileNameOnServer = Str(attachment, "filename");

      // 2. The bytes themselves, straight to storage — then the attachment record, attested when possible.
      await SupportApi.Shared.PutPresignedAsync(uploadUrl, bytes, ct).ConfigureAwait(false);
      // A copy is attested so the server's attachment node is left unchanged.
      var att = (JsonObject)attachment.DeepClone();
      var attested = false;
      var state = E2EEKeyStore.Shared.State;
      // Attestation needs E2EE on plus account id, device id and signing key; missing any leaves
      // the report unverified.
      if (E2EEManager.Shared.IsEnabled && state.AccountId is string account && state.DeviceId is string device && state.DevSign is { } devSign)
      {
        att["attestation"] = LogRequest.Attestation(account, device, sha256, bytes.Length, Timestamper.GetTimestamp(), devSign.PrivateKey);
        attested = true;
      }

      // 3. The ticket action carrying the attachment record.
      var ev = new JsonObject
      {
        ["action"] = newTicket ? "new_ticket" : "send_message",
        ["attachments"] = new JsonArray(att),
        ["source"] = Source,
      }.With(o => { if (!newTicket) o["createdAt"] = createdAt; });
      if (text.Length > 0) ev["message"] = text;

      var posted = await SupportApi.Shared.PostAsync(deviceUuid, ev, ct).ConfigureAwait(false);

      var outCreated = createdAt;
      string? alt = null;
      if (posted["ticket"] is JsonObject ticket)
      {
        alt = Str(ticket, "altAccountId");
        // For an existing ticket the caller's createdAt is kept; only a new ticket takes the
        // server's value.
        if (newTicket) outCreated = Str(ticket, "createdAt");
      }
      else if (newTicket)
      {
        // A new ticket without a ticket object in the reply has no known createdAt, so no link is
        // built.
        outCreated = null;
      }
      // The stored alt account is used when the reply names none.
      alt ??= GlobalSettings.GetAltAccountId();
      var responseMessage = Str(posted, "message");

      AppLogger.Info($"device logs sent to {BrandSettings.DisplayName} support by the device user (ticket {outCreated ?? "?"}{(newTicket ? ", new" : "")}, {fileNameOnServer}, {bytes.Length} bytes, {(attested ? "attested" : "unverified")}, status {Str(posted, "status")}, humanRequested {posted["humanRequested"]?.ToJsonString() ?? "?"})");
      return new Sent(alt, outCreated, newTicket, fileNameOnServer!, bytes.Length, attested, responseMessage);
    }

    private static string RequireDeviceUuid() =>
        GlobalSettings.GetDeviceUUID() ?? throw new DeviceNotRegisteredException();

    private static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
  }

  /// <summary>
  /// Lets a conditional field be added inside an expression that builds a JsonObject.
  /// </summary>
  internal static class FuncExtensions
  {
    /// <summary>Run <paramref name="set"/> on the object and return it (JsonObject initializer helper).</summary>
    public static JsonObject With(this JsonObject o, Action<JsonObject> set) { set(o); return o; }
  }
}
