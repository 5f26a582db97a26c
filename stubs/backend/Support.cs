// Stands in for the support service: tickets per account, presigned uploads of device log reports,
// a new ticket or a message carrying such an attachment (its device signature checked against the
// device's key on the account's signed device list), and the owner-requested device logs: the
// owner's signed request, which the account GET carries, and the device's signed upload, complete
// and reject answers. One POST endpoint; the body's "action" says what is asked, "deviceUuid" is
// the device's transport id (its UUID or its E2EE deviceId).
using System.Net;
using System.Text.Json.Nodes;
using Sodium;
using Torderio.App.E2EE;
using LogRequestFormat = Torderio.App.E2EE.LogRequest;

namespace Torderio.Stubs.Backend;

public sealed class Support
{
    /// <summary>Log uploads a device may start by itself per UTC day.</summary>
    private const int DailyUploadLimit = 5;

    public sealed class Ticket
    {
        public required string CreatedAt { get; init; }
        public required string Subject { get; init; }
        /// <summary>"open" or "waiting".</summary>
        internal string Status { get; set; } = "open";
        internal string UpdatedAt { get; set; } = "";
        public List<JsonObject> Messages { get; } = new();
    }

    /// <summary>A report the device was given a URL for.</summary>
    internal sealed class Upload
    {
        public required string Id { get; init; }
        public required string Key { get; init; }
        public required string DeviceUuid { get; init; }
        public required string FileName { get; init; }
        public required long Size { get; init; }
        public bool Attached { get; set; }
    }

    /// <summary>One owner-signed device-logs request and how far the device has answered it.</summary>
    public sealed class LogRequest
    {
        public required string RequestId { get; init; }
        public required string DeviceId { get; init; }
        public required string Ticket { get; init; }
        public required long ExpiresAt { get; init; }
        public required string Canonical { get; init; }
        public required string Sig { get; init; }
        /// <summary>"requested", "uploading", "completed" or "rejected".</summary>
        public string State { get; set; } = "requested";
        internal string? UploadKey { get; set; }
        public string? Reason { get; set; }

        /// <summary>The mirror the account GET carries.</summary>
        internal JsonObject Mirror() => new()
        {
            ["requestId"] = RequestId,
            ["canonical"] = Canonical,
            ["sig"] = Sig,
            ["state"] = State,
        };
    }

    /// <summary>Support records of one account.</summary>
    public sealed class AccountSupport
    {
        public List<Ticket> Tickets { get; } = new();
        internal Dictionary<string, Upload> Uploads { get; } = new();
        public Dictionary<string, LogRequest> LogRequests { get; } = new();
        internal LogRequest? Latest { get; set; }
        internal Dictionary<(string Device, string Day), int> UploadsPerDay { get; } = new();
    }

    private readonly Func<string, string> _presign;
    private readonly Func<string, byte[]?> _stored;

    /// <param name="presign">A storage key's PUT URL.</param>
    /// <param name="stored">The bytes stored under a key, or null.</param>
    internal Support(Func<string, string> presign, Func<string, byte[]?> stored)
    {
        _presign = presign;
        _stored = stored;
    }

    /// <summary>One support call from an authenticated device; called holding the records' lock.</summary>
    internal IResult Handle(Accounts.Account account, Accounts.Device device, JsonObject body)
    {
        AccountSupport records = account.Support;
        string action = Str(body, "action") ?? "";
        string transportId = Str(body, "deviceUuid") ?? "";
        DeviceListEntry? entry = account.E2ee?.DeviceList?.Devices.FirstOrDefault(d => d.DevSignPk == device.DevSignPk && d.RevokedAt is null);
        if (transportId != device.Uuid && transportId != entry?.DeviceId)
            return BackendServer.Message(HttpStatusCode.Forbidden, "Device not found");
        switch (action)
        {
            case "list_tickets":
                return Results.Json(new JsonObject
                {
                    ["tickets"] = new JsonArray(records.Tickets.Select(t => (JsonNode)new JsonObject
                    {
                        ["createdAt"] = t.CreatedAt, ["subject"] = t.Subject, ["status"] = t.Status, ["updatedAt"] = t.UpdatedAt,
                    }).ToArray()),
                });

            case "get_upload_url":
            {
                string fileName = Str(body, "filename") ?? "";
                long size = Long(body, "size") ?? 0;
                if (fileName.Length == 0 || Str(body, "contentType") != "text/plain" || size is < 1 or > LogRequestFormat.MaxUploadBytes)
                    return BackendServer.Message(HttpStatusCode.BadRequest, "A text/plain file of 1 byte to 25 MB with a name is required");
                if (Str(body, "createdAt") is { } createdAt && Open(records, createdAt) is null)
                    return BackendServer.Message(HttpStatusCode.NotFound, "No such open ticket");
                var day = (device.Uuid, DateTime.UtcNow.ToString("yyyy-MM-dd"));
                if (records.UploadsPerDay.GetValueOrDefault(day) >= DailyUploadLimit)
                    return BackendServer.Message(HttpStatusCode.TooManyRequests, $"Daily limit reached: {DailyUploadLimit} log uploads a day");
                records.UploadsPerDay[day] = records.UploadsPerDay.GetValueOrDefault(day) + 1;
                string id = Guid.NewGuid().ToString();
                var upload = new Upload { Id = id, Key = $"support/{account.AltAccountId}/{id}/{Uri.EscapeDataString(fileName)}", DeviceUuid = device.Uuid, FileName = fileName, Size = size };
                records.Uploads[upload.Id] = upload;
                return Results.Json(new JsonObject
                {
                    ["uploadUrl"] = _presign(upload.Key),
                    ["attachment"] = new JsonObject
                    {
                        ["id"] = upload.Id, ["filename"] = fileName, ["contentType"] = "text/plain", ["size"] = size, ["source"] = Str(body, "source"),
                    },
                });
            }

            case "new_ticket":
            case "send_message":
                return PostMessage(account, device, entry, body, action == "new_ticket");

            case "device_logs_upload_url":
            case "device_logs_complete":
            case "device_logs_reject":
                return DeviceLogs(account, entry, body, action);

            default:
                return BackendServer.Message(HttpStatusCode.BadRequest, $"Unknown action {action}");
        }
    }

    /// <summary>new_ticket / send_message with the device's uploaded, optionally attested, report.</summary>
    private IResult PostMessage(Accounts.Account account, Accounts.Device device, DeviceListEntry? entry, JsonObject body, bool newTicket)
    {
        AccountSupport records = account.Support;
        string text = Str(body, "message")?.Trim() ?? "";
        Ticket? ticket = newTicket ? null : Open(records, Str(body, "createdAt") ?? "");
        if (newTicket && text.Length == 0) return BackendServer.Message(HttpStatusCode.BadRequest, "A new ticket needs a description");
        if (!newTicket && ticket is null) return BackendServer.Message(HttpStatusCode.NotFound, "No such open ticket");

        var attached = new JsonArray();
        bool attested = false;
        foreach (JsonObject attachment in (body["attachments"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (records.Uploads.GetValueOrDefault(Str(attachment, "id") ?? "") is not { Attached: false } upload || upload.DeviceUuid != device.Uuid)
                return BackendServer.Message(HttpStatusCode.BadRequest, "Unknown attachment");
            if (_stored(upload.Key) is not { } bytes || bytes.Length != upload.Size)
                return BackendServer.Message(HttpStatusCode.Conflict, "The attachment was not uploaded");
            if (attachment["attestation"] is JsonObject attestation)
            {
                // The device signs the account, its own id, the report's hash and size.
                string sha256 = LogRequestFormat.Sha256Hex(bytes);
                string canonical = Jcs.CanonicalizeToString(new JsonObject
                {
                    ["accountId"] = account.AltAccountId,
                    ["action"] = "attest",
                    ["deviceId"] = Str(attestation, "deviceId"),
                    ["sha256"] = Str(attestation, "sha256"),
                    ["size"] = Long(attestation, "size"),
                    ["ts"] = Long(attestation, "ts"),
                });
                if (entry is null || Str(attestation, "deviceId") != entry.DeviceId || Str(attestation, "sha256") != sha256
                    || Long(attestation, "size") != bytes.Length || !LogRequestFormat.VerifySignature(canonical, Str(attestation, "devSig"), entry.DevSignPk))
                    return BackendServer.Message(HttpStatusCode.BadRequest, "The attestation does not verify");
                attested = true;
            }
            upload.Attached = true;
            attached.Add(new JsonObject { ["id"] = upload.Id, ["filename"] = upload.FileName, ["size"] = upload.Size, ["attested"] = attachment.ContainsKey("attestation") });
        }

        string now = Stamp();
        if (ticket is null)
        {
            ticket = new Ticket { CreatedAt = UniqueStamp(records), Subject = text.Length > 60 ? text[..60] : text };
            records.Tickets.Add(ticket);
        }
        ticket.Messages.Add(new JsonObject { ["from"] = "device", ["deviceUuid"] = device.Uuid, ["message"] = text, ["attachments"] = attached, ["at"] = now, ["source"] = Str(body, "source") });
        ticket.UpdatedAt = now;
        ticket.Status = "open";
        return Results.Json(new JsonObject
        {
            ["ticket"] = new JsonObject { ["altAccountId"] = account.AltAccountId, ["createdAt"] = ticket.CreatedAt },
            ["message"] = attested
                ? "Thanks — your logs arrived, signed by this device. Support will reply on the ticket."
                : "Thanks — your logs arrived. Support will reply on the ticket.",
            ["status"] = ticket.Status,
            ["humanRequested"] = false,
        });
    }

    /// <summary>The device's signed answers to an owner's request.</summary>
    private IResult DeviceLogs(Accounts.Account account, DeviceListEntry? entry, JsonObject body, string action)
    {
        if (entry is null) return BackendServer.Message(HttpStatusCode.Forbidden, "Device not on the account's device list");
        if (account.Support.LogRequests.GetValueOrDefault(Str(body, "requestId") ?? "") is not { } request
            || request.DeviceId != entry.DeviceId || request.Ticket != Str(body, "ticket") || Str(body, "accountId") != account.AltAccountId)
            return BackendServer.Message(HttpStatusCode.NotFound, "No such device-logs request for this device");
        // An expired request takes no upload, but the device's signed refusal of it still lands.
        bool expired = request.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (request.State is "completed" or "rejected" || (expired && action != "device_logs_reject"))
            return BackendServer.Message(HttpStatusCode.Gone, $"The request is already finished ({(expired ? "expired" : request.State)})");

        var signed = new JsonObject
        {
            ["accountId"] = Str(body, "accountId"),
            ["action"] = action switch { "device_logs_upload_url" => "upload", "device_logs_complete" => "complete", _ => "reject" },
            ["requestId"] = request.RequestId,
            ["ts"] = Long(body, "ts"),
        };
        if (action == "device_logs_reject") signed["reason"] = Str(body, "reason");
        else signed["size"] = Long(body, "size");
        if (action == "device_logs_complete") signed["sha256"] = Str(body, "sha256");
        if (!LogRequestFormat.VerifySignature(Jcs.CanonicalizeToString(signed), Str(body, "devSig"), entry.DevSignPk))
            return BackendServer.Message(HttpStatusCode.Forbidden, "The device signature does not verify");

        Ticket? ticket = account.Support.Tickets.FirstOrDefault(t => t.CreatedAt == request.Ticket);
        switch (action)
        {
            case "device_logs_upload_url":
                if (Long(body, "size") is not (>= 1 and <= LogRequestFormat.MaxUploadBytes)) return BackendServer.Message(HttpStatusCode.BadRequest, "The report must be 1 byte to 25 MB");
                request.State = "uploading";
                request.UploadKey = $"support/{account.AltAccountId}/requests/{request.RequestId}/{Guid.NewGuid():N}.txt";
                return Results.Json(new JsonObject { ["uploadUrl"] = _presign(request.UploadKey) });

            case "device_logs_complete":
                if (request.UploadKey is null || _stored(request.UploadKey) is not { } bytes)
                    return BackendServer.Message(HttpStatusCode.Conflict, "Nothing was uploaded for this request");
                if (bytes.Length != Long(body, "size") || LogRequestFormat.Sha256Hex(bytes) != Str(body, "sha256"))
                    return BackendServer.Message(HttpStatusCode.Conflict, "The uploaded report does not match the signed hash and size");
                request.State = "completed";
                string attachmentId = Guid.NewGuid().ToString();
                ticket?.Messages.Add(new JsonObject { ["from"] = "device", ["requestId"] = request.RequestId, ["attachments"] = new JsonArray(new JsonObject { ["id"] = attachmentId, ["size"] = bytes.Length, ["attested"] = true }), ["at"] = Stamp() });
                if (ticket is not null) ticket.UpdatedAt = Stamp();
                return Results.Json(new JsonObject { ["attachmentId"] = attachmentId });

            default:
                request.State = "rejected";
                request.Reason = Str(body, "reason");
                ticket?.Messages.Add(new JsonObject { ["from"] = "device", ["requestId"] = request.RequestId, ["declined"] = request.Reason, ["at"] = Stamp() });
                return Results.Json(new JsonObject());
        }
    }

    /// <summary>The owner asks, through a support ticket, for one device's logs: a request signed
    /// with the owner's identity key, carried from now on by the account GET.</summary>
    public JsonObject RequestLogs(Accounts.Account account, Accounts.Device device, JsonObject options)
    {
        OwnerE2ee e2ee = account.E2ee ?? throw new InvalidOperationException($"{account.Email} has no encryption set up");
        DeviceListEntry entry = e2ee.DeviceList?.Devices.FirstOrDefault(d => d.DevSignPk == device.DevSignPk && d.RevokedAt is null)
            ?? throw new InvalidOperationException($"device {device.Uuid} is not on the device list");
        AccountSupport records = account.Support;
        Ticket ticket;
        if (Str(options, "ticket") is { } createdAt)
            ticket = records.Tickets.FirstOrDefault(t => t.CreatedAt == createdAt) ?? throw new KeyNotFoundException($"no ticket {createdAt}");
        else
            records.Tickets.Add(ticket = new Ticket { CreatedAt = UniqueStamp(records), Subject = $"Logs of {device.Name}", Status = "waiting", UpdatedAt = Stamp() });
        long requestedAt = Long(options, "requestedAt") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var value = new JsonObject
        {
            ["kind"] = LogRequestFormat.Kind,
            ["accountId"] = account.AltAccountId,
            ["deviceId"] = entry.DeviceId,
            ["requestId"] = Guid.NewGuid().ToString(),
            ["requestedAt"] = requestedAt,
            ["expiresAt"] = Long(options, "expiresAt") ?? requestedAt + (long)TimeSpan.FromDays(1).TotalMilliseconds,
            ["ticket"] = ticket.CreatedAt,
        };
        (string canonical, string sig) = e2ee.SignLogRequest(value);
        var request = new LogRequest
        {
            RequestId = Str(value, "requestId")!, DeviceId = entry.DeviceId, Ticket = ticket.CreatedAt,
            ExpiresAt = Long(value, "expiresAt")!.Value, Canonical = canonical, Sig = sig,
        };
        records.LogRequests[request.RequestId] = records.Latest = request;
        return new JsonObject { ["requestId"] = request.RequestId, ["ticket"] = ticket.CreatedAt, ["deviceId"] = entry.DeviceId };
    }

    /// <summary>
    /// Known-answer vectors for the device-logs formats, from fixed keys and times: the owner's
    /// signed request (as <see cref="RequestLogs"/> signs it) and the device's upload, complete,
    /// reject and attest canonicals with their signatures (as <see cref="DeviceLogs"/> and
    /// <see cref="PostMessage"/> check them), with both key pairs.
    /// </summary>
    internal static JsonObject Vectors()
    {
        using KeyPair owner = PublicKeyAuth.GenerateKeyPair(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        using KeyPair device = PublicKeyAuth.GenerateKeyPair(Enumerable.Range(101, 32).Select(i => (byte)i).ToArray());
        const string accountId = "0123456789abcdef0123456789abcdef";
        const string deviceId = "5f0c7a3e-8d1b-4c2a-9e47-3b6d2f1a0c88";
        const string requestId = "a3c1e6f0-2b4d-4e8a-9c7f-1d5b3a2e0f64";
        const long requestedAt = 1767225600000;  // 2026-01-01T00:00:00Z
        const long ts = requestedAt + 60_000;
        string sha256 = LogRequestFormat.Sha256Hex("device logs vector report\n"u8.ToArray());
        var value = new JsonObject
        {
            ["kind"] = LogRequestFormat.Kind, ["accountId"] = accountId, ["deviceId"] = deviceId, ["requestId"] = requestId,
            ["requestedAt"] = requestedAt, ["expiresAt"] = requestedAt + 86_400_000, ["ticket"] = "2025-12-31T23:58:00.000Z",
        };
        string canonical = Jcs.CanonicalizeToString(value);

        JsonObject Write(JsonObject inputs)
        {
            string c = Jcs.CanonicalizeToString(inputs);
            return new JsonObject { ["action"] = inputs["action"]!.DeepClone(), ["inputs"] = inputs, ["canonical"] = c, ["devSig"] = LogRequestFormat.Sign(c, device.PrivateKey) };
        }
        return new JsonObject
        {
            ["kind"] = "nc1-device-logs-vectors",
            ["version"] = 1,
            ["ownerKey"] = new JsonObject { ["signPk"] = Convert.ToBase64String(owner.PublicKey), ["signSk"] = Convert.ToBase64String(owner.PrivateKey) },
            ["deviceKey"] = new JsonObject { ["signPk"] = Convert.ToBase64String(device.PublicKey), ["signSk"] = Convert.ToBase64String(device.PrivateKey) },
            ["request"] = new JsonObject { ["value"] = value, ["canonical"] = canonical, ["sig"] = LogRequestFormat.Sign(canonical, owner.PrivateKey) },
            ["deviceWrites"] = new JsonArray(
                Write(new JsonObject { ["accountId"] = accountId, ["action"] = "upload", ["requestId"] = requestId, ["size"] = 1234, ["ts"] = ts }),
                Write(new JsonObject { ["accountId"] = accountId, ["action"] = "complete", ["requestId"] = requestId, ["sha256"] = sha256, ["size"] = 1234, ["ts"] = ts + 1000 }),
                Write(new JsonObject { ["accountId"] = accountId, ["action"] = "reject", ["reason"] = "stale", ["requestId"] = requestId, ["ts"] = ts + 2000 }),
                Write(new JsonObject { ["accountId"] = accountId, ["action"] = "attest", ["deviceId"] = deviceId, ["sha256"] = sha256, ["size"] = 1234, ["ts"] = ts + 3000 })),
        };
    }

    private static Ticket? Open(AccountSupport records, string createdAt)
        => records.Tickets.FirstOrDefault(t => t.CreatedAt == createdAt);

    private static string Stamp() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>A ticket's id is its creation stamp, so two tickets never share one.</summary>
    private static string UniqueStamp(AccountSupport records)
    {
        DateTimeOffset at = DateTimeOffset.UtcNow;
        while (records.Tickets.Any(t => t.CreatedAt == at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"))) at = at.AddMilliseconds(1);
        return at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    }

    private static string? Str(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static long? Long(JsonObject o, string name)
    {
        if (o[name] is not JsonValue v) return null;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out int i)) return i;
        return v.TryGetValue(out System.Text.Json.JsonElement e) && e.TryGetInt64(out long p) ? p : null;
    }

}
