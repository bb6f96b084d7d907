/*
 * Defines records exchanged by the explorer API, serialized as JSON and, for Cell, also as
 * MessagePack, with short property keys. ItemReference is the only record with behaviour. Its
 * equality ignores the case of Id and compares Binding through a canonical, lowercased JSON key,
 * so bindings that differ only in top-level property order or letter case count as equal. The
 * stats and value-list records embed an ItemReference under the key r.
 */
namespace Selravo.Explorer.Shared;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MessagePack;
using Selravo.Core.UI.Contracts;

/// <summary>
/// Each property has the same short name for MessagePack and for JSON, so both formats carry
/// identical keys. C defaults to false when omitted.
/// </summary>
[WireContract]
[MessagePackObject]
public sealed record Cell(
    [property: Key("v"), JsonPropertyName("v")] double? V,
    [property: Key("s"), JsonPropertyName("s")] string? S,
    [property: Key("q"), JsonPropertyName("q")] byte Q,
    [property: Key("c"), JsonPropertyName("c")] bool C = false);

[WireContract]
public sealed record TrendItemTypeResponse(string Type, JsonElement Schema);

[WireContract]
public record UpdateFolderRequest(string Name, string? ParentId);

[WireContract]
public record ItemReference(string Id, JsonElement Binding) : IReference
{
    public string Type => "static";

    /// <summary>
    /// Builds the string that Equals and GetHashCode compare. For example, {"b":1,"A":2} sorts
    /// ordinally to {"A":2,"b":1}, since uppercase comes first, and yields {"a":2,"b":1}.
    /// </summary>
    public string BindingKey()
    {
        // A missing or null binding yields an empty key, so two such references match if their Ids
        // do.
        if (Binding.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return string.Empty;
        // Arrays and scalars are only re-serialized compactly, without any reordering.
        if (Binding.ValueKind != JsonValueKind.Object) return Compact(Binding).ToLowerInvariant();
        var buffer = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            // Only top-level properties are sorted. Nested objects keep their own order.
            foreach (var p in Binding.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) p.WriteTo(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan).ToLowerInvariant();
    }

    private static string Compact(JsonElement element)
    {
        var b = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(b))
        {
            element.WriteTo(w);
        }
        return Encoding.UTF8.GetString(b.WrittenSpan);
    }

    public virtual bool Equals(ItemReference? other)
        => other is not null && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(BindingKey(), other.BindingKey(), StringComparison.Ordinal);
    /// <summary>
    /// Lowercasing Id here mirrors the case-insensitive Id check in Equals, so references that are
    /// equal get the same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id.ToLowerInvariant(), BindingKey());
}

[WireContract]
public record ItemReferenceStats(
    [property: JsonPropertyName("r")] ItemReference ItemReference,
    [property: JsonPropertyName("mn")] double? Minimum,
    [property: JsonPropertyName("mx")] double? Maximum,
    [property: JsonPropertyName("a")] double? Average,
    [property: JsonPropertyName("c")] long Count);

[WireContract]
public record ItemReferenceTVQList(
    [property: JsonPropertyName("r")] ItemReference ItemReference,
    [property: JsonPropertyName("v")] IReadOnlyList<TVQ> Values);

[WireContract]
public sealed record TestPluginRequest(JsonElement? Settings, string InstanceId);
