// Stand-in for the backend's website rating buckets: the ratings in ratings.json (embedded), grouped
// under the app's bucket key, the first 6 lowercase hex digits of SHA-1(id) (WebsiteRatingCache.BucketKey).
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Torderio.Stubs.Backend;

internal static class Ratings
{
    private static readonly Dictionary<string, JsonArray> Buckets = Load();

    /// <summary>The bucket for <paramref name="key"/>: every rating whose id hashes to it, maybe none.</summary>
    public static JsonObject Bucket(string key) => new()
    {
        ["key"] = key,
        ["ratings"] = Buckets.TryGetValue(key, out JsonArray? ratings) ? ratings.DeepClone() : new JsonArray(),
    };

    private static string KeyOf(string id) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(id)))[..6];

    private static Dictionary<string, JsonArray> Load()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ratings.json")!;
        var buckets = new Dictionary<string, JsonArray>();
        foreach (JsonNode rating in JsonNode.Parse(stream)!.AsArray().OfType<JsonNode>())
        {
            string key = KeyOf(rating["id"]!.GetValue<string>());
            if (!buckets.TryGetValue(key, out JsonArray? bucket)) buckets[key] = bucket = new JsonArray();
            bucket.Add(rating.DeepClone());
        }
        return buckets;
    }
}
