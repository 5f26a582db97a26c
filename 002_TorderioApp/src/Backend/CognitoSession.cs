using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.Backend;

/// <summary>
/// This device's own Cognito user (the "anonymous device account"): sign-up with a generated
/// username, password and device UUID kept in GlobalSettings, sign-in from those, token refresh and
/// the identity-pool id. Plain JSON calls in the shape of Cognito's API (<c>X-Amz-Target</c>).
/// </summary>
public sealed class CognitoSession
{
    public static CognitoSession Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Tokens are renewed this long before they expire.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private Tokens? _tokens;

    private CognitoSession() { }

    /// <summary>The tokens of one sign-in, and the identity id once asked for.</summary>
    private sealed record Tokens(string Username, string IdToken, string? RefreshToken, DateTime ExpiresUtc, string? IdentityId = null);

    /// <summary>True while tokens are held for the credentials stored in GlobalSettings (they may
    /// still need a refresh); credentials replaced from shared.dat end the old session.</summary>
    public bool IsSignedIn => _tokens is { } t && t.Username == GlobalSettings.GetUsername();

    public string? Username => GlobalSettings.GetUsername();

    public string? DeviceUuid => GlobalSettings.GetDeviceUUID();

    /// <summary>Creates a new device account for <paramref name="email"/>'s device and signs in.</summary>
    public async Task SignUpAnonymousDeviceAsync(string email)
    {
        string username = Guid.NewGuid().ToString();
        // Cognito's default policy wants upper and lower case, a digit and a symbol.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) + "Aa1!";
        string deviceUuid = Guid.NewGuid().ToString().ToUpperInvariant();
        await CallAsync(AmplifyConfiguration.UserPoolEndpoint, "AWSCognitoIdentityProviderService.SignUp", new JsonObject
        {
            ["ClientId"] = AmplifyConfiguration.AppClientId,
            ["Username"] = username,
            ["Password"] = password,
            ["UserAttributes"] = new JsonArray(
                new JsonObject { ["Name"] = "custom:accountEmail", ["Value"] = email },
                new JsonObject { ["Name"] = "custom:deviceUUID", ["Value"] = deviceUuid }),
        }).ConfigureAwait(false);
        GlobalSettings.SetUsername(username);
        GlobalSettings.SetPassword(password);
        GlobalSettings.SetDeviceUUID(deviceUuid);
        GlobalSettings.SetAccountEmail(email);
        AppLogger.Info($"Cognito: signed up device account {username} (deviceUUID {deviceUuid})");
        await SignInAsync(username, password).ConfigureAwait(false);
    }

    /// <summary>Signs in with the stored username and password; false when none are stored or the
    /// pool refuses them.</summary>
    public async Task<bool> TrySignInFromStorageAsync()
    {
        string? username = GlobalSettings.GetUsername(), password = GlobalSettings.GetPassword();
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) return false;
        try
        {
            await SignInAsync(username, password).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Cognito: sign-in with the stored credentials failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Makes sure a fresh id token is held: keeps it, refreshes it, or signs in again.</summary>
    public async Task<bool> TryEnsureSignedInAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsSignedIn && _tokens!.ExpiresUtc - RefreshMargin > DateTime.UtcNow) return true;
            if (IsSignedIn && _tokens!.RefreshToken is { } refreshToken)
            {
                try
                {
                    JsonObject result = await InitiateAuthAsync("REFRESH_TOKEN_AUTH", new JsonObject { ["REFRESH_TOKEN"] = refreshToken }).ConfigureAwait(false);
                    Keep(_tokens.Username, result, refreshToken);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Cognito: token refresh failed ({ex.Message}) — signing in again");
                }
            }
            return await TrySignInFromStorageAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The identity-pool id of the signed-in user; null when no sign-in is possible.</summary>
    public async Task<string?> GetIdentityIdAsync()
    {
        if (!await TryEnsureSignedInAsync().ConfigureAwait(false)) return null;
        Tokens tokens = _tokens!;
        if (tokens.IdentityId is { } known) return known;
        JsonObject result = await CallAsync(AmplifyConfiguration.IdentityEndpoint, "AWSCognitoIdentityService.GetId", new JsonObject
        {
            ["IdentityPoolId"] = AmplifyConfiguration.IdentityPoolId,
            ["Logins"] = new JsonObject { [AmplifyConfiguration.UserPoolProviderName] = tokens.IdToken },
        }).ConfigureAwait(false);
        string? identityId = result["IdentityId"]?.GetValue<string>();
        if (ReferenceEquals(_tokens, tokens)) _tokens = tokens with { IdentityId = identityId };
        return identityId;
    }

    /// <summary>A fresh id token for the backend's authorizer.</summary>
    internal async Task<string> GetIdTokenAsync()
    {
        if (!await TryEnsureSignedInAsync().ConfigureAwait(false))
            throw new InvalidOperationException("This device is not signed in (no stored device account).");
        return _tokens!.IdToken;
    }

    private async Task SignInAsync(string username, string password)
    {
        JsonObject result = await InitiateAuthAsync("USER_PASSWORD_AUTH",
            new JsonObject { ["USERNAME"] = username, ["PASSWORD"] = password }).ConfigureAwait(false);
        Keep(username, result, null);
        AppLogger.Info($"Cognito: signed in as {username}");
    }

    private static async Task<JsonObject> InitiateAuthAsync(string flow, JsonObject parameters)
    {
        JsonObject response = await CallAsync(AmplifyConfiguration.UserPoolEndpoint, "AWSCognitoIdentityProviderService.InitiateAuth", new JsonObject
        {
            ["AuthFlow"] = flow,
            ["ClientId"] = AmplifyConfiguration.AppClientId,
            ["AuthParameters"] = parameters,
        }).ConfigureAwait(false);
        return response["AuthenticationResult"] as JsonObject
            ?? throw new InvalidOperationException($"Cognito {flow} answered without tokens (challenge {response["ChallengeName"]}).");
    }

    /// <summary>A refresh answer carries no new refresh token, so the old one is kept.</summary>
    private void Keep(string username, JsonObject result, string? refreshToken)
    {
        string idToken = result["IdToken"]?.GetValue<string>() ?? throw new InvalidOperationException("Cognito answered without an id token.");
        int expiresIn = result["ExpiresIn"]?.GetValue<int>() ?? 3600;
        _tokens = new Tokens(username, idToken, result["RefreshToken"]?.GetValue<string>() ?? refreshToken,
            DateTime.UtcNow.AddSeconds(expiresIn));
    }

    private static async Task<JsonObject> CallAsync(string endpoint, string target, JsonObject body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/");
        request.Headers.Add("X-Amz-Target", target);
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-amz-json-1.1");
        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject json = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)) as JsonObject ?? new JsonObject();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{target}: {json["__type"]}: {json["message"] ?? json["Message"]}", null, response.StatusCode);
        TrustedTime.RecordSuccessfulAwsCall();
        return json;
    }
}
