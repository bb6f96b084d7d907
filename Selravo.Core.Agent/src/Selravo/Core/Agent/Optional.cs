/*
 * Defines a value wrapper that records whether a value was supplied, plus JSON converters for it.
 * The factory builds a closed converter for each wrapped type. When reading, a JSON null becomes a
 * set value holding default, while a property absent from the JSON never reaches the converter and
 * stays unset. When writing, both unset and set-to-null produce a JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Core.Agent;

/// <summary>
/// A value that distinguishes "not supplied" from "supplied", including a supplied null.
/// </summary>
[JsonConverter(typeof(OptionalJsonConverterFactory))]
public readonly struct Optional<T> : IEquatable<Optional<T>>
{
    private Optional(bool isSet, T value)
    {
        IsSet = isSet;
        Value = value;
    }

    public bool IsSet { get; }
    public T Value { get; }

    /// <summary>
    /// The struct's default has IsSet false and Value at default.
    /// </summary>
    public static Optional<T> Unset => default;

    public static Optional<T> Of(T value) => new(true, value);

    /// <summary>
    /// IsSet takes part in equality, so Unset differs from Of(default).
    /// </summary>
    public bool Equals(Optional<T> other) =>
        IsSet == other.IsSet && EqualityComparer<T>.Default.Equals(Value, other.Value);

    public override bool Equals(object? obj) => obj is Optional<T> other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(IsSet, Value);

    public static bool operator ==(Optional<T> left, Optional<T> right) => left.Equals(right);

    public static bool operator !=(Optional<T> left, Optional<T> right) => !left.Equals(right);
}

public sealed class OptionalJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Optional<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var valueType = typeToConvert.GetGenericArguments()[0];
        // The cast holds because the converter is constructed for exactly the wrapped type
        // argument.
        return (JsonConverter)Activator.CreateInstance(typeof(OptionalJsonConverter<>).MakeGenericType(valueType))!;
    }
}

public sealed class OptionalJsonConverter<T> : JsonConverter<Optional<T>>
{
    /// <summary>
    /// Without this, the serializer would not pass null tokens to Read, and a JSON null would
    /// become the unset default.
    /// </summary>
    public override bool HandleNull => true;

    public override Optional<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return Optional<T>.Of(default!);
        // The inner value is read with the same options, so custom converters for T still apply.
        return Optional<T>.Of(JsonSerializer.Deserialize<T>(ref reader, options)!);
    }

    public override void Write(Utf8JsonWriter writer, Optional<T> value, JsonSerializerOptions options)
    {
        if (!value.IsSet || value.Value is null)
        {
            writer.WriteNullValue();
            return;
        }
        JsonSerializer.Serialize(writer, value.Value, options);
    }
}
