using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torderio.App.Utils;

namespace Torderio.App.Backend;

/// <summary>
/// The support service: one POST endpoint whose JSON body names the <c>action</c>
/// (<c>list_tickets</c>, <c>get_upload_url</c>, <c>new_ticket</c>, <c>send_message</c>,
/// <c>device_logs_upload_url</c>, <c>device_logs_complete</c>, <c>device_logs_reject</c>), with the
/// device's transport id as <c>deviceUuid</c>, authorised by the device's Cognito id token; and the
/// presigned storage PUTs it hands out. A request the service finds already finished (410) throws
/// <see cref="SupportGoneException"/>; any other refusal <see cref="SupportRefusedException"/>.
/// </summary>
public sealed class SupportApi
{
    public static SupportApi Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    private SupportApi() { }

    /// <summary>False when this build names no support endpoint.</summary>
    public static bool IsConfigured
    {
        get
        {
            try { return AmplifyConfiguration.Endpoint("support").Length > 0; }
            catch (Exception e) when (e is InvalidOperationException or IOException or JsonException) { return false; }
        }
    }

    public Task<JsonObject> PostAsync(string deviceUuid, JsonObject body, CancellationToken ct = default)
        => PostAsync(deviceUuid, _ => body, ct);

    /// <summary>Posts the body <paramref name="body"/> builds for the send time (Unix ms), so a
    /// signed timestamp is made as the request leaves.</summary>
    public async Task<JsonObject> PostAsync(string deviceUuid, Func<long, JsonObject> body, CancellationToken ct)
    {
        string idToken;
        try
        {
            idToken = await CognitoSession.Shared.GetIdTokenAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new ServerCommException(ServerCommErrorKind.MissingCognitoIdentityId, $"No sign-in for the support service: {ex.Message}", inner: ex);
        }

        JsonObject json = body(Timestamper.GetTimestamp());
        json["deviceUuid"] = deviceUuid;
        using var request = new HttpRequestMessage(HttpMethod.Post, AmplifyConfiguration.Endpoint("support"))
        {
            Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("Authorization", idToken);
        using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string message = ServerMessageOf(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            if (response.StatusCode == HttpStatusCode.Gone) throw new SupportGoneException(message);
            throw new SupportRefusedException((int)response.StatusCode, message);
        }
        TrustedTime.RecordSuccessfulAwsCall();
        return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)) as JsonObject ?? new JsonObject();
    }

    /// <summary>Stores <paramref name="bytes"/> at a presigned upload URL the service handed out.</summary>
    public async Task PutPresignedAsync(string url, byte[] bytes, CancellationToken ct)
    {
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        using HttpResponseMessage response = await Http.PutAsync(url, content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw ServerCommException.UploadFailed((int)response.StatusCode);
    }

    /// <summary>The service's own text: <c>message</c> or <c>error</c> of a JSON answer.</summary>
    private static string? ServerMessageOf(string text)
    {
        try
        {
            JsonObject? o = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)) as JsonObject;
            return (o?["message"] ?? o?["error"]) is JsonValue v && v.TryGetValue<string>(out string? s) && s.Length > 0 ? s : null;
        }
        catch (JsonException)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }
}

/// <summary>The support service has already finished the request (answered, withdrawn or expired).</summary>
public sealed class SupportGoneException(string message) : Exception(message);

/// <summary>The support service refused the request; <see cref="ServerMessage"/> is its own,
/// user-facing text.</summary>
public sealed class SupportRefusedException(int status, string serverMessage)
    : Exception($"The support service refused the request ({status}): {serverMessage}")
{
    public int Status { get; } = status;

    public string ServerMessage { get; } = serverMessage;

    /// <summary>The device reached the service's daily allowance (429).</summary>
    public bool IsDailyLimit => Status == (int)HttpStatusCode.TooManyRequests;
}
