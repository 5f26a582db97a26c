// Stands in for the account backend's HTTP side, on 127.0.0.1 only:
//   /cognito-idp, /cognito-identity  Cognito (see Cognito.cs)
//   /account/...                     the account API, authorised by the device's Cognito id token
//   /e2ee/...                        the E2EE service, authorised by the token /account/e2e hands out
//   /storage/...                     presigned upload URLs (HMAC-signed, expiring)
//   /account/ratings/bucket          website ratings by bucket key (Ratings.cs, from ratings.json)
//   /support                         the support service (see Support.cs), authorised like the account API
//   /owner/...                       what the account owner does on the web app (no authorisation:
//                                    the stand-in plays the owner)
//   /updates/...                     the update feed: appcast.xml, files/<name>, and POST release
//                                    {"version"} to publish one (see Updates.cs)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Torderio.Stubs.Backend;

public sealed class BackendServer : IAsyncDisposable
{
    private static readonly TimeSpan E2eeTokenLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UploadUrlLifetime = TimeSpan.FromMinutes(15);

    private readonly WebApplication _app;
    private readonly Tokens _tokens = new();
    private readonly Cognito _cognito;
    private readonly byte[] _storageKey = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, byte[]> _stored = new();

    public Accounts Accounts { get; } = new();

    /// <summary>The support service's side, for the owner's calls.</summary>
    public Support Support { get; }

    public Updates Updates { get; } = new();

    /// <summary>http://127.0.0.1:port, known once started.</summary>
    public string BaseUrl { get; private set; } = "";

    private BackendServer(int port)
    {
        _cognito = new Cognito(_tokens);
        Support = new Support(key => UploadUrl(key, DateTimeOffset.UtcNow.Add(UploadUrlLifetime).ToUnixTimeMilliseconds()),
            key => { lock (_stored) return _stored.GetValueOrDefault(key); });
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        Map(_app);
    }

    /// <summary>Starts on <paramref name="port"/> (0 picks a free one).</summary>
    public static async Task<BackendServer> StartAsync(int port)
    {
        var server = new BackendServer(port);
        await server._app.StartAsync().ConfigureAwait(false);
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    internal Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync().ConfigureAwait(false);

    private void Map(WebApplication app)
    {
        app.MapPost("/cognito-idp", async (HttpRequest r) => _cognito.UserPool(r.Headers["X-Amz-Target"], await Body(r)));
        app.MapPost("/cognito-identity", async (HttpRequest r) => _cognito.IdentityPool(r.Headers["X-Amz-Target"], await Body(r)));

        app.MapPost("/account/{**route}", async (HttpRequest r, string route) =>
        {
            Cognito.User? user = _cognito.UserOf(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
            if (user is null) return Message(HttpStatusCode.Unauthorized, "Unauthorized");
            JsonObject body = await Body(r);
            // Every request naming a device must come from that device's own account.
            string? deviceUuid = r.Query["deviceUuid"].FirstOrDefault()
                ?? (body["deviceUuid"] ?? body["deviceUUID"])?.GetValue<string>();
            if (deviceUuid is not null && user.Attributes.GetValueOrDefault("custom:deviceUUID") != deviceUuid)
                return Message(HttpStatusCode.Forbidden, "Device not found");
            lock (Accounts.Gate) return Account(route, r, body, deviceUuid);
        });

        app.MapPost("/support", async (HttpRequest r) =>
        {
            Cognito.User? user = _cognito.UserOf(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
            if (user is null) return Message(HttpStatusCode.Unauthorized, "Unauthorized");
            JsonObject body = await Body(r);
            lock (Accounts.Gate)
            {
                // A device that asked to join may already write to support; a removed one may not.
                if (Accounts.FindDevice(user.Attributes.GetValueOrDefault("custom:deviceUUID")) is not { } known
                    || known.Device.Status == "removed")
                    return Message(HttpStatusCode.Forbidden, "Device not found");
                return Support.Handle(known.Account, known.Device, body);
            }
        });

        app.MapGet("/e2ee/{document}", (HttpRequest r, string document) =>
        {
            JsonObject? claims = _tokens.Read(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
            if (claims?["typ"]?.GetValue<string>() != "e2ee") return Message(HttpStatusCode.Unauthorized, "Unauthorized");
            lock (Accounts.Gate)
            {
                Accounts.Account? account = Accounts.Find(r.Query["email"]);
                if (account?.E2ee is not { } e2ee || account.AltAccountId != claims["altAccountId"]?.GetValue<string>())
                    return Message(HttpStatusCode.Forbidden, "Not this account's token");
                long fromSeq = long.TryParse(r.Query["fromSeq"], out long from) ? from : 0;
                return document switch
                {
                    "device-list" => e2ee.DeviceList is { } list ? Results.Json(list) : Message(HttpStatusCode.NotFound, "No device list"),
                    "member-list" => Results.Json(e2ee.MemberList),
                    "translog" => Results.Json(new JsonArray(e2ee.Log.Skip((int)Math.Max(fromSeq, 0)).Select(e => e.DeepClone()).ToArray())),
                    _ => Message(HttpStatusCode.NotFound, "Unknown document"),
                };
            }
        });

        app.MapPut("/storage/{**key}", async (HttpRequest r, string key) =>
        {
            long expires = long.TryParse(r.Query["expires"], out long e) ? e : 0;
            if (r.Query["sig"] != UploadSignature(key, expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                return Message(HttpStatusCode.Forbidden, "Request has expired or the signature does not match");
            using var bytes = new MemoryStream();
            await r.Body.CopyToAsync(bytes);
            lock (_stored) _stored[key] = bytes.ToArray();
            return Results.Ok();
        });

        app.MapGet("/updates/appcast.xml", () => Results.Text(Updates.Appcast(), "application/xml"));
        app.MapGet("/updates/files/{name}", (string name) => Updates.Find(name) is { } release
            ? Results.File(release.Bytes, "application/octet-stream")
            : Message(HttpStatusCode.NotFound, "No such file"));
        app.MapPost("/updates/release", async (HttpRequest r) =>
        {
            try
            {
                Updates.Release release = Updates.Publish((await Body(r))["version"]?.GetValue<string>() ?? "");
                return Results.Json(new JsonObject { ["version"] = release.Version, ["fileName"] = release.FileName, ["length"] = release.Bytes.Length });
            }
            catch (InvalidOperationException ex)
            {
                return Message(HttpStatusCode.BadRequest, ex.Message);
            }
        });

        app.MapPost("/owner/{action}", async (HttpRequest r, string action) =>
        {
            JsonObject body = await Body(r);
            string email = body["email"]?.GetValue<string>() ?? "";
            string deviceUuid = body["deviceUuid"]?.GetValue<string>() ?? "";
            try
            {
                switch (action)
                {
                    case "accounts":
                        Accounts.Account account = Accounts.Create(email, body["e2ee"]?.GetValue<bool>() ?? true);
                        return Results.Json(new JsonObject { ["accountId"] = account.AccountId, ["altAccountId"] = account.AltAccountId });
                    case "settings":
                        body.Remove("premium"); // billing answers unpaid: only a test's own in-process call sets it
                        Accounts.ChangeSettings(email, body);
                        break;
                    case "approve": Accounts.Approve(email, deviceUuid); break;
                    case "remove-device": Accounts.RemoveDevice(email, deviceUuid); break;
                    case "reset": Accounts.ResetEncryption(email); break;
                    case "log-request":
                        lock (Accounts.Gate)
                        {
                            Accounts.Account owner = Accounts.Find(email) ?? throw new KeyNotFoundException($"no account {email}");
                            Accounts.Device device = owner.Devices.GetValueOrDefault(deviceUuid) ?? throw new KeyNotFoundException($"no device {deviceUuid} on {email}");
                            return Results.Json(Support.RequestLogs(owner, device, body));
                        }
                    case "log-request-vectors":
                        string path = body["path"]?.GetValue<string>() ?? throw new InvalidOperationException("path is required");
                        await File.WriteAllTextAsync(path, Support.Vectors().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                        return Results.Json(new JsonObject { ["path"] = Path.GetFullPath(path) });
                    default: return Message(HttpStatusCode.NotFound, "Unknown owner action");
                }
                return Results.Json(new JsonObject());
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException)
            {
                return Message(HttpStatusCode.NotFound, ex.Message);
            }
        });
    }

    /// <summary>The account API's routes; called holding the records' lock.</summary>
    private IResult Account(string route, HttpRequest r, JsonObject body, string? deviceUuid)
    {
        string? email = body["email"]?.GetValue<string>();
        (Accounts.Account Account, Accounts.Device Device)? known = Accounts.FindDevice(deviceUuid);
        bool admitted = known?.Device.Status is "granted" or "removed";
        switch (route)
        {
            case "e2ee_account_v2":
                if (Accounts.Find(email) is not { } probed) return Message(HttpStatusCode.NotFound, "Account not found");
                return Results.Json(new JsonObject
                {
                    ["email"] = probed.Email,
                    ["altAccountId"] = probed.AltAccountId,
                    ["hasIdentity"] = probed.E2ee is not null,
                });

            case "devices_add_v2":
                return AddDevice(body, deviceUuid);

            case "devices/request":
                if (known is not { } k || k.Account != Accounts.Find(email)) return Message(HttpStatusCode.NotFound, "No such device request");
                return Results.Json(new JsonObject
                {
                    ["rejected"] = k.Device.Status == "removed",
                    ["pending"] = k.Device.Status == "pending",
                    ["granted"] = k.Device.Status == "granted",
                });

            case "devices/enrollment":
                if (Accounts.Find(email)?.E2ee?.Requests.GetValueOrDefault(deviceUuid ?? "") is not { } polled)
                    return Message(HttpStatusCode.NotFound, "No enrollment request");
                return Results.Json(new JsonObject { ["state"] = polled.State, ["requestId"] = polled.RequestId });

            case "devices_reject_addition":
                if (Accounts.Find(email)?.E2ee?.Requests.GetValueOrDefault(deviceUuid ?? "") is not { State: "pending" } withdrawn
                    || withdrawn.RequestId != r.Query["requestId"])
                    return Message(HttpStatusCode.NotFound, "No such pending request");
                withdrawn.State = "rejected";
                return Results.Json(new JsonObject());

            case "accounts/withoutBilling":
                return admitted ? Results.Json(Accounts.SettingsFor(known!.Value.Account, known.Value.Device)) : Message(HttpStatusCode.Forbidden, "Device not found");

            case "e2e":
                if (!admitted || known!.Value.Account != Accounts.Find(email)) return Message(HttpStatusCode.Forbidden, "Device not found");
                string altAccountId = known.Value.Account.AltAccountId;
                return Results.Json(new JsonObject
                {
                    ["altAccountId"] = altAccountId,
                    ["jwt"] = _tokens.Issue(new JsonObject { ["typ"] = "e2ee", ["altAccountId"] = altAccountId, ["deviceUuid"] = deviceUuid }, E2eeTokenLifetime),
                });

            case "images/presign":
                if (known?.Device.Status != "granted") return Message(HttpStatusCode.Forbidden, "Device not found");
                return Results.Json(new JsonObject { ["images"] = Presign(r, known.Value.Account, deviceUuid!, body["images"] as JsonArray ?? []) });

            case "ratings/bucket":
                if (known?.Device.Status != "granted") return Message(HttpStatusCode.Forbidden, "Device not found");
                return Results.Json(Ratings.Bucket(body["key"]?.GetValue<string>() ?? ""));

            case "devices/uninstall":
                if (known is null) return Message(HttpStatusCode.Forbidden, "Device not found");
                return Results.Json(new JsonObject());

            default:
                return Message(HttpStatusCode.NotFound, $"Unknown route {route}");
        }
    }

    /// <summary>devices_add_v2: records the device and files its E2EE admission request, unless its
    /// key is already on the device list.</summary>
    private IResult AddDevice(JsonObject body, string? deviceUuid)
    {
        string email = body["accountId"]?.GetValue<string>() ?? "";
        string devSignPk = body["devSignPk"]?.GetValue<string>() ?? "";
        if (deviceUuid is null || devSignPk.Length == 0) return Message(HttpStatusCode.BadRequest, "deviceUuid and devSignPk are required");
        if (Accounts.Find(email) is not { } account) return Message(HttpStatusCode.NotFound, "Account not found");
        if (account.E2ee is not { } e2ee) return Message(HttpStatusCode.Conflict, "The account has not set up End-to-End Encryption");
        if (Accounts.FindDevice(deviceUuid) is { } elsewhere && elsewhere.Account != account)
            return Message(HttpStatusCode.Conflict, "The device belongs to another account");

        if (!account.Devices.TryGetValue(deviceUuid, out Accounts.Device? device))
            account.Devices[deviceUuid] = device = new Accounts.Device { Uuid = deviceUuid };
        device.Name = body["deviceName"]?.GetValue<string>() ?? "";
        device.DevSignPk = devSignPk;
        if (device.Status == "removed") device.Status = "pending";
        if (!e2ee.IsActive(devSignPk))
            e2ee.Requests[deviceUuid] = new OwnerE2ee.Admission { DevSignPk = devSignPk };
        bool e2eePending = !e2ee.IsActive(devSignPk);
        return Results.Json(new JsonObject
        {
            ["rejected"] = false,
            ["pending"] = device.Status == "pending" || e2eePending,
            ["granted"] = device.Status == "granted" && !e2eePending,
        });
    }

    private JsonArray Presign(HttpRequest r, Accounts.Account account, string deviceUuid, JsonArray images)
    {
        long expiresAt = DateTimeOffset.UtcNow.Add(UploadUrlLifetime).ToUnixTimeMilliseconds();
        string UrlFor(string key) => UploadUrl(key, expiresAt);
        var answer = new JsonArray();
        foreach (string id in images.Select(i => i?["id"]?.GetValue<string>()).OfType<string>())
        {
            string key = $"{account.AltAccountId}/{deviceUuid}/{Uri.EscapeDataString(id)}";
            answer.Add(new JsonObject
            {
                ["id"] = id,
                ["url"] = UrlFor(key + ".jpg"),
                ["thumbnailUrl"] = UrlFor(key + "_thumb.jpg"),
                ["expiresAt"] = expiresAt,
            });
        }
        return answer;
    }

    private string UploadUrl(string key, long expiresAt) => $"{BaseUrl}/storage/{key}?expires={expiresAt}&sig={UploadSignature(key, expiresAt)}";

    private string UploadSignature(string key, long expires)
        => Convert.ToHexStringLower(HMACSHA256.HashData(_storageKey, Encoding.UTF8.GetBytes($"{key}\n{expires}")));

    private static async Task<JsonObject> Body(HttpRequest r)
    {
        string text = await new StreamReader(r.Body).ReadToEndAsync();
        return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)) as JsonObject ?? new JsonObject();
    }

    internal static IResult Message(HttpStatusCode status, string message)
        => Results.Json(new JsonObject { ["message"] = message }, statusCode: (int)status);
}
