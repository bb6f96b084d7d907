using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Runtime instance of a compound type — an immutable ordered sequence of
/// named-field values conforming to a CompoundTypeDescriptor schema. The
/// compound IS the type (set of named slots with per-slot URIs — Sowa
/// Slot-and-Filler, IS-A not HAS-A); one shape, three origins:
/// bound from OWL via attribute on a class, derived transparently from an
/// anonymous struct, or installed verbatim from hand-authored OWL.
/// </summary>
// CompoundValue is a runtime lens over a set of per-leaf scalar Columns —
// no extra columns, no separate write path from vector intrinsics. Implements
// IEquatable so it can participate in RelationalColumnEntry Identical checks
// and any other value-equality check paths the property pipeline runs.
[JsonConverter(typeof(CompoundValueJsonConverter))]
public sealed class CompoundValue : IEquatable<CompoundValue>
{
    private readonly object?[] _values;

    public CompoundTypeDescriptor Schema { get; }

    public CompoundValue(CompoundTypeDescriptor schema, object?[] values)
    {
        Validate(schema, values);
        Schema = schema;
        // The array is kept by reference, not copied. Immutability holds only if the caller does
        // not write to it afterwards.
        _values = values;
    }

    private static void Validate(CompoundTypeDescriptor schema, object?[] values)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(values);
        if (values.Length != schema.Fields.Length)
            throw new ArgumentException(
                $"Value count {values.Length} does not match schema field count {schema.Fields.Length} for '{schema.Uri}'.",
                nameof(values));
    }

    /// <summary>
    /// Returns null when there is at least one value and every value is unset —
    /// the BindingPath contract treats compounds with all-unset leaves as null
    /// properties, distinguishing "no value" (lifecycle base, scan-gap row, etc.)
    /// from an actively-stored CompoundValue. Throws ArgumentException if the
    /// values do not match the schema shape.
    /// </summary>
    public static CompoundValue? OrNull(CompoundTypeDescriptor schema, object?[] values)
    {
        Validate(schema, values);
        // An empty schema never yields null, since "all unset" needs at least one value. A
        // zero-field compound stays an actual value.
        return values.Length != 0 && values.All(v => v == null)
            ? null
            : new CompoundValue(schema, values);
    }

    /// <summary>Field value by name. Returns null if the field is unset.</summary>
    public object? GetField(string name) =>
        Schema.FieldIndex.TryGetValue(name, out int idx) ? _values[idx] : null;

    /// <summary>Field value by positional index. Returns null if the field is unset.</summary>
    public object? GetFieldAt(int ordinal) => _values[ordinal];

    public int FieldCount => _values.Length;

    public bool Equals(CompoundValue? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Schemas are compared by URI only, so two descriptor objects with the same URI compare
        // equal.
        if (!string.Equals(Schema.Uri, other.Schema.Uri, StringComparison.Ordinal)) return false;
        if (_values.Length != other._values.Length) return false;
        for (int i = 0; i < _values.Length; i++)
        {
            // Uses object.Equals per slot, so boxed numbers of different types, such as 1 and 1L,
            // are unequal.
            if (!Equals(_values[i], other._values[i])) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is CompoundValue cv && Equals(cv);

    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(Schema.Uri, StringComparer.Ordinal);
        for (int i = 0; i < _values.Length; i++)
        {
            // The hash has to mirror Equals (URI plus each value) so equal compounds hash alike in
            // sets and dictionaries.
            h.Add(_values[i]);
        }
        return h.ToHashCode();
    }

    public override string ToString()
    {
        var parts = new string[_values.Length];
        for (int i = 0; i < _values.Length; i++) parts[i] = $"{Schema.Fields[i].Name}={_values[i]}";
        return Schema.Uri + "(" + string.Join(", ", parts) + ")";
    }
}

/// <summary>
/// JSON write-only converter for <see cref="CompoundValue"/>. Serializes each
/// field in schema order as a named-property object via the runtime type of
/// each field's value. Never invoked for non-CompoundValue members:
/// converters attach only when the serializer's declared type is CompoundValue.
/// </summary>
internal sealed class CompoundValueJsonConverter : JsonConverter<CompoundValue>
{
    /// <summary>
    /// Reading is deliberately unsupported. Any JSON deserialization targeting CompoundValue
    /// throws.
    /// </summary>
    public override CompoundValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException(
            "CompoundValue is not deserializable from JSON — instances are built from SoA leaves or strategy output.");

    public override void Write(Utf8JsonWriter writer, CompoundValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        for (int i = 0; i < value.Schema.Fields.Length; i++)
        {
            writer.WritePropertyName(value.Schema.Fields[i].Name);
            // Float guard: NaN/Infinity in a float leaf cannot be written as a JSON number — emit null instead of throwing.
            object? fieldValue = value.GetFieldAt(i);
            switch (fieldValue)
            {
                case double d when !double.IsFinite(d):
                    writer.WriteNullValue();
                    break;
                case float f when !float.IsFinite(f):
                    writer.WriteNullValue();
                    break;
                default:
                    // Serializes with the runtime type of the value, so nested CompoundValues go
                    // back through this converter. Null fields are written as JSON null.
                    JsonSerializer.Serialize(writer, fieldValue, options);
                    break;
            }
        }
        writer.WriteEndObject();
    }
}
