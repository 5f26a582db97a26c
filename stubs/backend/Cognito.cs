// Stands in for Amazon Cognito: the user pool's SignUp and InitiateAuth (USER_PASSWORD_AUTH,
// REFRESH_TOKEN_AUTH) and the identity pool's GetId, as JSON calls selected by X-Amz-Target,
// answering in Cognito's shapes and error types.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Torderio.Stubs.Backend;

internal sealed class Cognito(Tokens tokens)
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    public sealed record User(string Username, string Password, string Sub, Dictionary<string, string> Attributes);

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, string> _identityIds = new();

    /// <summary>The user an id token was issued to, or null for a bad or expired token.</summary>
    public User? UserOf(string? idToken)
    {
        JsonObject? claims = tokens.Read(idToken);
        if (claims?["token_use"]?.GetValue<string>() != "id") return null;
        lock (_gate) return _users.GetValueOrDefault(claims["cognito:username"]!.GetValue<string>());
    }

    public IResult UserPool(string? target, JsonObject body) => target switch
    {
        "AWSCognitoIdentityProviderService.SignUp" => SignUp(body),
        "AWSCognitoIdentityProviderService.InitiateAuth" => InitiateAuth(body),
        _ => Error(HttpStatusCode.BadRequest, "InvalidAction", $"Unknown operation {target}"),
    };

    public IResult IdentityPool(string? target, JsonObject body)
    {
        if (target != "AWSCognitoIdentityService.GetId")
            return Error(HttpStatusCode.BadRequest, "InvalidAction", $"Unknown operation {target}");
        User? user = (body["Logins"] as JsonObject)?.Select(login => UserOf(login.Value?.GetValue<string>())).FirstOrDefault(u => u is not null);
        if (user is null) return Error(HttpStatusCode.BadRequest, "NotAuthorizedException", "Invalid login token.");
        lock (_gate)
        {
            if (!_identityIds.TryGetValue(user.Sub, out string? identityId))
                _identityIds[user.Sub] = identityId = "us-east-1:" + Guid.NewGuid();
            return Results.Json(new JsonObject { ["IdentityId"] = identityId });
        }
    }

    private IResult SignUp(JsonObject body)
    {
        string username = body["Username"]?.GetValue<string>() ?? "";
        string password = body["Password"]?.GetValue<string>() ?? "";
        if (username.Length == 0) return Error(HttpStatusCode.BadRequest, "InvalidParameterException", "Username is required.");
        if (password.Length < 8 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
            return Error(HttpStatusCode.BadRequest, "InvalidPasswordException", "Password does not conform to policy.");
        var attributes = (body["UserAttributes"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .ToDictionary(a => a["Name"]!.GetValue<string>(), a => a["Value"]!.GetValue<string>());
        lock (_gate)
        {
            if (_users.ContainsKey(username)) return Error(HttpStatusCode.BadRequest, "UsernameExistsException", "User already exists");
            var user = new User(username, password, Guid.NewGuid().ToString(), attributes);
            _users[username] = user;
            // Cognito answers SignUp with UserSub and UserConfirmed, but this stub returns an
            // empty object.
            return Results.Json(new JsonObject());
        }
    }

    private IResult InitiateAuth(JsonObject body)
    {
        var parameters = body["AuthParameters"] as JsonObject ?? new JsonObject();
        User? user;
        bool refresh = body["AuthFlow"]?.GetValue<string>() == "REFRESH_TOKEN_AUTH";
        lock (_gate)
        {
            if (refresh)
                user = _refreshTokens.TryGetValue(parameters["REFRESH_TOKEN"]?.GetValue<string>() ?? "", out string? name) ? _users[name] : null;
            else
                user = _users.GetValueOrDefault(parameters["USERNAME"]?.GetValue<string>() ?? "") is { } u
                       && u.Password == parameters["PASSWORD"]?.GetValue<string>() ? u : null;
        }
        if (user is null)
            return Error(HttpStatusCode.BadRequest, "NotAuthorizedException", refresh ? "Invalid Refresh Token" : "Incorrect username or password.");

        var idClaims = new JsonObject { ["sub"] = user.Sub, ["cognito:username"] = user.Username, ["token_use"] = "id" };
        foreach (var (name, value) in user.Attributes) idClaims[name] = value;
        // Cognito's AuthenticationResult also carries an AccessToken and TokenType; this stub
        // returns only IdToken, ExpiresIn and, on password sign-in, a RefreshToken.
        var result = new JsonObject
        {
            ["IdToken"] = tokens.Issue(idClaims, TokenLifetime),
            ["ExpiresIn"] = (int)TokenLifetime.TotalSeconds,
        };
        if (!refresh)
        {
            string refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            lock (_gate) _refreshTokens[refreshToken] = user.Username;
            result["RefreshToken"] = refreshToken;
        }
        return Results.Json(new JsonObject { ["AuthenticationResult"] = result });
    }

    private static IResult Error(HttpStatusCode status, string type, string message)
        => Results.Json(new JsonObject { ["__type"] = type, ["message"] = message }, statusCode: (int)status);
}
