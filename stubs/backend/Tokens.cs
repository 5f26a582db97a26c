// Stands in for the token signing of Cognito's user pool and of the E2EE service: HS256 JWTs
// under a key made fresh for each run of the stand-in.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Torderio.Stubs.Backend;

internal sealed class Tokens
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Issue(JsonObject claims, TimeSpan lifetime)
    {
        claims["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        claims["exp"] = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
        string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string body = B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes($"{head}.{body}")))}";
    }

    /// <summary>The claims of a token this run issued and that has not expired, else null.</summary>
    public JsonObject? Read(string? token)
    {
        string[] parts = (token ?? "").Split('.');
        if (parts.Length != 3) return null;
        try
        {
            byte[] expected = HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"));
            if (!CryptographicOperations.FixedTimeEquals(expected, Unb64(parts[2]))) return null;
            var claims = JsonNode.Parse(Unb64(parts[1])) as JsonObject;
            return claims?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Unb64(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
