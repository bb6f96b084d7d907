using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Core.UI.Schema;

/// <summary>
/// Renders a <see cref="PropertySchema"/> as the JSON the settings editors read: camelCase names,
/// enums by name, unset members left out.
/// </summary>
public static class SchemaJsonSerializer
{
    private static readonly JsonSerializerOptions Compact = Create(indented: false);
    private static readonly JsonSerializerOptions Indented = Create(indented: true);

    public static string Serialize(PropertySchema schema, bool indented = true)
        => JsonSerializer.Serialize(schema, indented ? Indented : Compact);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = indented,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };
}
