using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// JSON converter for <c>object?</c> values carried in request bodies (strategy values, argument
/// values): JSON primitives bind to plain CLR values instead of <see cref="JsonElement"/>.
///   string → string · integral number → long · other number → double · true/false → bool ·
///   null → null. Objects and arrays stay as a (cloned) <see cref="JsonElement"/>.
/// Writing serialises the value with its runtime type.
/// </summary>
public sealed class ObjectPrimitiveJsonConverter : JsonConverter<object?>
{
    public override bool HandleNull => true;

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                return reader.TryGetInt64(out var l) ? l : reader.GetDouble();
            default:
                using (var document = JsonDocument.ParseValue(ref reader))
                {
                    return document.RootElement.Clone();
                }
        }
    }

    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
