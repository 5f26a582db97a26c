using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torderio.App.E2EE;

/// <summary>
/// RFC 8785 JSON Canonicalization Scheme (JCS), restricted to the value universe used by
/// signed/AAD material: object, array, string, integer number, boolean, null.
/// Non-integer numbers throw; integer-only avoids the JS-double vs .NET-shortest-round-trip divergence.
/// </summary>
public static class Jcs
{
    // ES6 Number.MAX_SAFE_INTEGER; integers beyond it are ambiguous across JCS implementations.
    private const long MaxSafeInteger = 9_007_199_254_740_991;

    /// <summary>Canonicalize <paramref name="node"/> to its UTF-8 JCS encoding.</summary>
    public static byte[] Canonicalize(JsonNode node)
    {
        StringBuilder sb = new();
        WriteNode(sb, node);
        // Encoding happens once, on the finished string, so a surrogate pair is written as one
        // 4-byte UTF-8 sequence rather than per UTF-16 unit.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Canonicalize <paramref name="node"/> to its UTF-8 JCS string.</summary>
    public static string CanonicalizeToString(JsonNode node)
    {
        StringBuilder sb = new();
        WriteNode(sb, node);
        return sb.ToString();
    }

    /// <summary>
    /// A C# null node and a JSON null value both come out as the literal null, so an explicit null
    /// member stays in the output as "key":null.
    /// </summary>
    private static void WriteNode(StringBuilder sb, JsonNode? node)
    {
        if (node is null)
        {
            sb.Append("null");
        }
        else if (node is JsonObject obj)
        {
            WriteObject(sb, obj);
        }
        else if (node is JsonArray arr)
        {
            WriteArray(sb, arr);
        }
        else if (node is JsonValue val)
        {
            WriteValue(sb, val);
        }
        else
        {
            throw new InvalidOperationException("Unsupported JsonNode type: " + node.GetType().Name);
        }
    }

    private static void WriteObject(StringBuilder sb, JsonObject obj)
    {
        // Collect and sort keys by UTF-16 code unit (RFC 8785 §3.2.3).
        string[] keys = new string[obj.Count];
        int i = 0;
        foreach (KeyValuePair<string, JsonNode?> kvp in obj)
        {
            keys[i++] = kvp.Key;
        }
        // Ordinal comparison orders by UTF-16 code unit, not culture or code point, so "Z" (0x5A)
        // sorts before "a" (0x61), and a character above U+FFFF sorts by its high surrogate.
        Array.Sort(keys, StringComparer.Ordinal);

        sb.Append('{');
        for (int j = 0; j < keys.Length; j++)
        {
            if (j > 0)
            {
                sb.Append(',');
            }
            WriteString(sb, keys[j]);
            sb.Append(':');
            // Lookup by key after sorting; keys in a JsonObject are unique, so each key yields
            // exactly one value.
            WriteNode(sb, obj[keys[j]]);
        }
        sb.Append('}');
    }

    private static void WriteArray(StringBuilder sb, JsonArray arr)
    {
        sb.Append('[');
        for (int i = 0; i < arr.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            WriteNode(sb, arr[i]);
        }
        sb.Append(']');
    }

    private static void WriteValue(StringBuilder sb, JsonValue val)
    {
        switch (val.GetValueKind())
        {
            case JsonValueKind.String:
                WriteString(sb, val.GetValue<string>());
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.Null:
                sb.Append("null");
                break;
            case JsonValueKind.Number:
                WriteInteger(sb, val);
                break;
            default:
                throw new InvalidOperationException($"Unsupported value kind: {val.GetValueKind()}");
        }
    }

    private static void WriteInteger(StringBuilder sb, JsonValue val)
    {
        // Only integers are signed, so reject anything fractional/exponent-bearing rather than
        // gamble on a JS-vs-.NET double-formatting match.
        if (!TryGetInt64(val, out long i))
        {
            // A value such as 1.0 or 1e3 is rejected here too, since it cannot be read as an
            // integer through any of the typed reads below.
            throw new InvalidOperationException("Non-integer number in canonical JSON — only integers are allowed in signed/AAD material.");
        }

        // Integers must stay within the JS safe-integer range.
        if (i > MaxSafeInteger || i < -MaxSafeInteger)
        {
            throw new InvalidOperationException($"Integer {i} exceeds JS safe-integer range.");
        }

        // Invariant culture keeps the output to ASCII digits with a leading '-' only, whatever the
        // thread culture.
        sb.Append(i.ToString(CultureInfo.InvariantCulture));
    }

    private static bool TryGetInt64(JsonValue val, out long result)
    {
        // Values built in code may hold any .NET integer type, so each width is tried in turn; the
        // order only matters for speed, since a successful read returns the same number.
        if (val.TryGetValue(out result))
        {
            return true;
        }
        if (val.TryGetValue(out int i32)) { result = i32; return true; }
        if (val.TryGetValue(out short s)) { result = s; return true; }
        if (val.TryGetValue(out sbyte b)) { result = b; return true; }
        if (val.TryGetValue(out byte ub)) { result = ub; return true; }
        if (val.TryGetValue(out ushort us)) { result = us; return true; }
        if (val.TryGetValue(out uint ui)) { result = ui; return true; }
        if (val.TryGetValue(out ulong ul))
        {
            // Values this large are rejected by the safe-integer check anyway, so only the
            // exception message differs.
            if (ul > long.MaxValue) return false; // Does not fit in a long; treated as unsupported.
            result = (long)ul;
            return true;
        }
        // Fall back to the underlying JsonElement (e.g., parsed from a stream with no .NET type).
        if (val.TryGetValue(out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out result))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Write a JSON string with the JCS-recommended escapes.
    /// </summary>
    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u");
                        sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Everything at or above 0x20, including non-ASCII and lone surrogates, is
                        // copied as is; '/' and DEL are not escaped.
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
    }
}
