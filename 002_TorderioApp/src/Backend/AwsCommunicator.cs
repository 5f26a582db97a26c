using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torderio.App.Backend.Wire;
using Torderio.App.DataSync;
using Torderio.App.E2EE;
using Torderio.App.Settings;
using Torderio.App.Utils;
using Torderio.App.Websites;

namespace Torderio.App.Backend;

/// <summary>
/// Calls to the account API (authorised by the device's Cognito id token) and the E2EE service
/// (authorised by the short-lived JWT that <c>/e2e</c> hands out). JSON bodies are camelCase; the
/// device UUID rides in the body or, where the request class has no field for it, in the query.
/// Every successful call re-anchors <see cref="TrustedTime"/>.
/// </summary>
public sealed class AwsCommunicator
{
    public static AwsCommunicator Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The E2EE service token and the account email it was issued for; fetched again when
    /// the service refuses it.</summary>
    private (string Email, string Jwt)? _e2eeToken;

    private AwsCommunicator() { }

    // ---- registration -----------------------------------------------------------------------

    /// <summary>Account state for registration (e2ee_account_v2); an unknown account comes back
    /// with <see cref="E2eeAccountProbeResponse.AccountExists"/> false.</summary>
    public async Task<E2eeAccountProbeResponse> GetE2eeAccountAsync(string email)
    {
        try
        {
            return await PostOrFailAsync<E2eeAccountProbeResponse>("e2ee_account_v2", new { email }, ServerCommErrorKind.FailedToAddDevice).ConfigureAwait(false);
        }
        catch (ServerCommException ex) when (ex.Status == (int)HttpStatusCode.NotFound)
        {
            return new E2eeAccountProbeResponse { Email = email, AccountExists = false };
        }
    }

    /// <summary>Asks the account to add this device, announcing its E2EE signing key. True when the
    /// request is pending or already granted, false when the account refused it.</summary>
    public async Task<bool> AddDeviceToAccountAsync(string email, string deviceName, string? deviceUuid)
    {
        if (string.IsNullOrEmpty(deviceUuid)) throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);
        var body = new DeviceAddRequest
        {
            DevSignPk = E2EEManager.Shared.BeginOrResumeEnrollment().DevSignPk,
            Os = RuntimeInformation.OSDescription,
            DeviceMarketName = Environment.MachineName,
            DeviceName = deviceName,
            AccountId = email,
        };
        AddDeviceResponse answer = await PostOrFailAsync<AddDeviceResponse>(
            "devices_add_v2?deviceUuid=" + Uri.EscapeDataString(deviceUuid), body, ServerCommErrorKind.FailedToAddDevice).ConfigureAwait(false);
        return answer.Pending || answer.Granted;
    }

    public Task<AddDeviceResponse> WasNewDeviceApprovedAsync(string email, string deviceUuid)
        => PostOrFailAsync<AddDeviceResponse>("devices/request", new { email, deviceUuid }, ServerCommErrorKind.FailedToCheckDeviceApproval);

    /// <summary>This device's E2EE admission request; no request is a 404 <see cref="HttpRequestException"/>.</summary>
    public Task<EnrollmentPollResponse?> PollEnrollmentAsync(string email, string deviceUuid, CancellationToken ct)
        => PostAccountAsync<EnrollmentPollResponse>("devices/enrollment", new { email, deviceUuid }, ct);

    /// <summary>Withdraws this device's own admission request.</summary>
    public Task RejectEnrollmentAsync(string email, string deviceUuid, string requestId, CancellationToken ct)
        => PostAccountAsync<JsonObject>(
            $"devices_reject_addition?deviceUuid={Uri.EscapeDataString(deviceUuid)}&requestId={Uri.EscapeDataString(requestId)}",
            new EnrollmentRejectRequest { Email = email }, ct);

    // ---- account settings -------------------------------------------------------------------

    public async Task<AccountSettings> GetAccountSettingsAsync(string deviceUuid, string appVersion, CancellationToken ct = default)
    {
        AccountSettingsFromServer? fromServer;
        try
        {
            fromServer = await PostAccountAsync<AccountSettingsFromServer>("accounts/withoutBilling", new { deviceUuid, appVersion }, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw Failure(ServerCommErrorKind.InvalidAccountSettingsFromServer, ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw Failure(ServerCommErrorKind.FailedToGetAccountSettings, ex);
        }
        return AccountSettings.From(fromServer
            ?? throw new ServerCommException(ServerCommErrorKind.InvalidAccountSettingsFromServer, "The account settings answer was empty."));
    }

    /// <summary>The account's E2EE id and a token for the E2EE service.</summary>
    public Task<E2EEJWTInfo> GetE2EESettingsAsync(string deviceUuid, string email)
        => PostOrFailAsync<E2EEJWTInfo>("e2e", new { deviceUuid, email }, ServerCommErrorKind.FailedToGetE2EESettings);

    // ---- uploads, ratings, uninstall --------------------------------------------------------

    public async Task<List<DecodablePresignedUrlResponse>> GetPresignedUrlsAsync(IReadOnlyList<ImagesItem> items)
    {
        var request = new EncodablePresignedUrlRequest
        {
            DeviceUuid = RequireDeviceUuid(),
            Images = items.Select(EncodableImagesItem.From).ToList(),
        };
        try
        {
            var answer = await PostAccountAsync<DecodableBatchPresignedUrlResponse>("images/presign", request, default).ConfigureAwait(false);
            return answer?.Images ?? new();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw ServerCommException.FailedToGetPresignedUrls(ex);
        }
    }

    public async Task<RatingBucketResponse> DownloadRatingBucketAsync(string deviceUuid, string key, CancellationToken ct)
        => await PostAccountAsync<RatingBucketResponse>("ratings/bucket", new { deviceUuid, key }, ct).ConfigureAwait(false)
           ?? new RatingBucketResponse { Key = key };

    public Task ReportUninstallAsync()
        => PostAccountAsync<JsonObject>("devices/uninstall", new { deviceUuid = RequireDeviceUuid() }, default);

    // ---- E2EE service -----------------------------------------------------------------------

    /// <summary>The account's signed device list; none yet is a 404 <see cref="HttpRequestException"/>.</summary>
    public Task<SignedDeviceList?> GetDeviceListAsync(string email, CancellationToken ct)
        => GetE2eeAsync<SignedDeviceList>(email, "device-list", ct);

    public Task<JsonObject?> GetMemberListRawAsync(string email, CancellationToken ct)
        => GetE2eeAsync<JsonObject>(email, "member-list", ct);

    /// <summary>Transparency-log entries ascending by seq, all of them or those from <paramref name="fromSeq"/> on.</summary>
    public async Task<List<JsonObject>> GetTranslogAsync(string email, CancellationToken ct = default, long? fromSeq = null)
        => await GetE2eeAsync<List<JsonObject>>(email, fromSeq is { } from ? $"translog?fromSeq={from}" : "translog", ct).ConfigureAwait(false)
           ?? new();

    private async Task<T?> GetE2eeAsync<T>(string email, string route, CancellationToken ct)
    {
        string separator = route.Contains('?') ? "&" : "?";
        string url = $"{AmplifyConfiguration.Endpoint("e2ee")}/{route}{separator}email={Uri.EscapeDataString(email)}";
        for (int attempt = 0; ; attempt++)
        {
            if (_e2eeToken is not { } token || token.Email != email)
                _e2eeToken = token = (email, (await GetE2EESettingsAsync(RequireDeviceUuid(), email).ConfigureAwait(false)).Jwt);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Jwt);
            try
            {
                return await SendAsync<T>(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                _e2eeToken = null; // expired: one more try with a new token
            }
        }
    }

    // ---- plumbing ---------------------------------------------------------------------------

    /// <summary>A call whose failure, or empty answer, is a <see cref="ServerCommException"/> of <paramref name="kind"/>.</summary>
    private static async Task<T> PostOrFailAsync<T>(string route, object body, ServerCommErrorKind kind)
    {
        try
        {
            return await PostAccountAsync<T>(route, body, CancellationToken.None).ConfigureAwait(false)
                ?? throw new InvalidDataException("empty answer");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw Failure(kind, ex);
        }
    }

    private static async Task<T?> PostAccountAsync<T>(string route, object body, CancellationToken ct)
    {
        string idToken = await CognitoSession.Shared.GetIdTokenAsync().ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{AmplifyConfiguration.Endpoint("account")}/{route}")
        {
            Content = JsonContent.Create(body, body.GetType(), options: Json),
        };
        // The user-pool authorizer takes the id token as it is.
        request.Headers.TryAddWithoutValidation("Authorization", idToken);
        return await SendAsync<T>(request, ct).ConfigureAwait(false);
    }

    /// <summary>A refused request throws <see cref="HttpRequestException"/> with the status and the
    /// server's message.</summary>
    private static async Task<T?> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"{request.RequestUri?.AbsolutePath} answered {(int)response.StatusCode}: {text}", null, response.StatusCode);
        TrustedTime.RecordSuccessfulAwsCall();
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    private static string RequireDeviceUuid() => GlobalSettings.GetDeviceUUID() is { Length: > 0 } uuid
        ? uuid
        : throw new ServerCommException(ServerCommErrorKind.MissingDeviceUuid);

    private static ServerCommException Failure(ServerCommErrorKind kind, Exception inner)
        => inner as ServerCommException ?? new ServerCommException(kind, $"{kind}: {inner.Message}", inner: inner);
}
