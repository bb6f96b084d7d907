/*
 * Serialises a PropertyConfiguration by opening one JSON object and letting WriteStrategyFields
 * choose the fields from the strategy's runtime type. It then appends configuresProperty and
 * closes the object. For calculated strategies, WriteArgument writes one nested object per
 * argument. Literal values, from static strategies and from literal arguments, go through
 * WriteLiteralValue, which hands them back to the serializer with the caller's options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Write-only JSON converter for property configurations.
/// The configuration's strategy is serialised as a JSON object with a "type" discriminator field,
/// followed by "configuresProperty", the URI of the property the strategy applies to.
/// Reading is not supported: requests carry a PropertyConfigEntry instead.
///
/// JSON shape examples (each also carries "configuresProperty" last):
///   { "type": "BoundStrategy",      "bindingPath": "/sensor/value" }
///   { "type": "StaticStrategy",     "value": 42 }
///   { "type": "CalculatedStrategy", "functionUri": "...", "arguments": [ ... ] }
///   { "type": "NullStrategy" }
/// </summary>
public sealed class PropertyConfigurationJsonConverter
    : JsonConverter<PropertyConfiguration>
{
    public override PropertyConfiguration Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Every input throws, so any deserialisation that reaches a PropertyConfiguration fails
        // and requests must carry the entry type named in the message.
        throw new NotSupportedException(
            "PropertyConfiguration cannot be deserialized directly from the wire. " +
            "POST/PATCH a PropertyConfigEntry (AddPropertyRequest.DefaultConfig / UpdatePropertyApiRequest.DefaultConfig) instead.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        PropertyConfiguration value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Strategy fields are written before configuresProperty, so "type" is always the object's
        // first property.
        WriteStrategyFields(writer, value.Strategy, options);
        writer.WriteString("configuresProperty", value.ConfiguresProperty);
        writer.WriteEndObject();
    }

    private static void WriteStrategyFields(
        Utf8JsonWriter writer,
        PropertyStrategy strategy,
        JsonSerializerOptions options)
    {
        // Cases are tested top to bottom, so a subclass of a listed strategy takes that listed
        // case. An unlisted strategy class named X writes only {"type":"X"} before
        // configuresProperty.
        switch (strategy)
        {
            case BoundStrategy b:
                writer.WriteString("type", "BoundStrategy");
                writer.WriteString("bindingPath", b.BindingPath);
                break;

            case StaticStrategy s:
                writer.WriteString("type", "StaticStrategy");
                WriteLiteralValue(writer, "value", s.Value, options);
                break;

            case CalculatedStrategy c:
                writer.WriteString("type", "CalculatedStrategy");
                writer.WriteString("functionUri", c.FunctionUri);
                writer.WritePropertyName("arguments");
                writer.WriteStartArray();
                // Arguments are written in the collection's enumeration order, and each one also
                // carries its own order number.
                foreach (FunctionArgument arg in c.Arguments)
                    WriteArgument(writer, arg, options);
                writer.WriteEndArray();
                break;

            case NullStrategy:
                writer.WriteString("type", "NullStrategy");
                break;

            default:
                writer.WriteString("type", strategy.GetType().Name);
                break;
        }
    }

    private static void WriteArgument(
        Utf8JsonWriter writer,
        FunctionArgument argument,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("parameter", argument.ParameterName);
        writer.WriteNumber("order", argument.Order);

        // A value source that is neither literal nor property reference writes an object holding
        // only parameter and order, with no type field.
        switch (argument.ValueSource)
        {
            case LiteralValueSource l:
                writer.WriteString("type", "literal");
                WriteLiteralValue(writer, "value", l.Value, options);
                break;

            case PropertyReferenceSource p:
                writer.WriteString("type", "propertyRef");
                writer.WriteString("propertyUri", p.PropertyUri);
                // A null or empty instance URI leaves the instanceUri key out entirely.
                if (!string.IsNullOrEmpty(p.InstanceUri))
                    writer.WriteString("instanceUri", p.InstanceUri);
                break;
        }

        writer.WriteEndObject();
    }

    private static void WriteLiteralValue(
        Utf8JsonWriter writer,
        string propertyName,
        object value,
        JsonSerializerOptions options)
    {
        writer.WritePropertyName(propertyName);
        // Serialising by runtime type rather than object writes the concrete value, so a boxed int
        // 42 becomes 42. Passing options keeps the caller's naming policy and converters. The
        // value must be non-null because GetType is called on it.
        System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
