using System.Text.Json.Nodes;
using Torderio.App.Brand;

namespace Torderio.App.Backend;

/// <summary>
/// API base URLs and the Cognito pools, read from <c>Backend\amplifyconfiguration.json</c> beside the
/// exe. In a dev-stage build the environment variable <c>NC_BACKEND_URL</c> points every API and both
/// Cognito services at one other server: <c>{url}/{apiName}</c>, <c>{url}/cognito-idp</c> and
/// <c>{url}/cognito-identity</c>. A production install ignores it.
/// </summary>
public static class AmplifyConfiguration
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "Backend", "amplifyconfiguration.json");

    private static readonly Lazy<JsonNode> Config = new(() =>
        JsonNode.Parse(File.ReadAllText(FilePath)) ?? throw new InvalidOperationException($"{FilePath} is empty."));

    /// <summary>Base URL of the named REST API, without a trailing slash. Read on every call, so a
    /// changed override takes effect on the next request.</summary>
    public static string Endpoint(string apiName) => DevBackendUrl is { } dev
        ? $"{dev}/{apiName}"
        : Read(Config.Value["api"]?["plugins"]?["awsAPIPlugin"]?[apiName]?["endpoint"], $"api '{apiName}'").TrimEnd('/');

    private static JsonNode? Auth => Config.Value["auth"]?["plugins"]?["awsCognitoAuthPlugin"];
    private static JsonNode? UserPool => Auth?["CognitoUserPool"]?["Default"];
    private static JsonNode? IdentityPool => Auth?["CredentialsProvider"]?["CognitoIdentity"]?["Default"];

    internal static string UserPoolEndpoint => DevBackendUrl is { } dev ? dev + "/cognito-idp" : Read(UserPool?["Endpoint"], "user pool endpoint");
    internal static string AppClientId => Read(UserPool?["AppClientId"], "app client id");

    /// <summary>The user pool as a login provider of the identity pool: <c>cognito-idp.{region}.amazonaws.com/{poolId}</c>.</summary>
    internal static string UserPoolProviderName =>
        $"cognito-idp.{Read(UserPool?["Region"], "user pool region")}.amazonaws.com/{Read(UserPool?["PoolId"], "user pool id")}";

    internal static string IdentityEndpoint => DevBackendUrl is { } dev ? dev + "/cognito-identity" : Read(IdentityPool?["Endpoint"], "identity pool endpoint");
    internal static string IdentityPoolId => Read(IdentityPool?["PoolId"], "identity pool id");

    /// <summary>Dev-stage override of every backend host; null in production or when unset.</summary>
    private static string? DevBackendUrl
    {
        get
        {
            if (!BrandSettings.IsDevStage) return null;
            var env = Environment.GetEnvironmentVariable("NC_BACKEND_URL");
            return string.IsNullOrWhiteSpace(env) ? null : env.Trim().TrimEnd('/');
        }
    }

    private static string Read(JsonNode? node, string what) =>
        node?.GetValue<string>() ?? throw new InvalidOperationException($"amplifyconfiguration.json has no {what}.");
}
