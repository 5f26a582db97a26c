using System.Text.Json;

namespace Torderio.App.ObjectDetection;

/// <summary>
/// The account's per-class switches for detections (<c>{"className": true|false, …}</c>), as the
/// backend sends them in <c>riskClasses</c>. Missing or malformed JSON means no switches: every class
/// keeps its default.
/// </summary>
public static class RiskClasses
{
    public static IReadOnlyDictionary<string, bool> FromJson(string? json)
    {
        var result = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    result[p.Name] = p.Value.GetBoolean();
            }
        }
        catch (JsonException)
        {
            result.Clear();
        }
        return result;
    }

    public static string Describe(IReadOnlyDictionary<string, bool> classes) =>
        classes.Count == 0
            ? "defaults"
            : string.Join(", ", classes.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}={(kv.Value ? "on" : "off")}"));
}
