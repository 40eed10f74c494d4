using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxnoLia.PrintService.Core.LiveTemplate;

/// <summary>
/// Writes a JSON value with object properties sorted by ordinal name and no indentation, so equal
/// content always gives equal bytes.
/// </summary>
internal static class CanonicalJsonWriter
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters unescaped in the output bytes.
    /// </summary>
    private static readonly JsonWriterOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = false };

    public static byte[] Write(JsonElement value)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, Options)) Write(writer, value);
        return buffer.ToArray();
    }

    private static void Write(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal order does not depend on culture; OrderBy is stable, so duplicate names
                // keep their relative order.
                foreach (var property in value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are copied as their raw text, so 1.0 and 1 stay distinct instead of
                // being reparsed.
                writer.WriteRawValue(value.GetRawText(), skipInputValidation: true);
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }
}
