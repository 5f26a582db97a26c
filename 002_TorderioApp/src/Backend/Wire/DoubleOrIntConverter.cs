using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torderio.App.Backend.Wire;

/// <summary>Reads a JSON number that the server may send as an integer or a double into an
/// <c>int</c>; a double is truncated toward zero.</summary>
public sealed class DoubleOrIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TryGetInt32(out var i) ? i : (int)reader.GetDouble();

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
