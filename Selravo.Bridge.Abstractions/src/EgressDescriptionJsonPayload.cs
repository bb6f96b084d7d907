/*
 * Serialises one description batch to UTF-8 JSON bytes: the raw type's fields in a fixed order,
 * then the generation, the batch emit time and the deleted flag. ToJson writes the top-level
 * object through a Utf8JsonWriter over a growable buffer. It hands schema nodes to WriteNode,
 * which recurses into nested fields, and endpoint type lists to WriteStrings. Optional strings are
 * left out when null, while the schema, enum members and endpoint arrays are written empty when
 * null. KindName and NodeKindName turn the enums into lower-case names.
 */
using System.Buffers;
using System.Text.Json;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The type-description event body: the type's raw describe tree (type URI, label, kind,
/// parent, endpoints, schema and enum members), plus the bridge's own envelope — the
/// <c>generation</c>, the batch's emit time, and whether the type was removed.
/// </summary>
public static class EgressDescriptionJsonPayload
{
    public static byte[] ToJson(EgressDescriptionBatch batch)
    {
        TypeDescriptionDto raw = batch.Raw;
        // 512 bytes is only the starting capacity; the buffer grows as the writer needs more.
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("typeUri", raw.TypeUri);
            if (raw.Label is not null) w.WriteString("label", raw.Label);
            w.WriteString("kind", KindName(raw.Kind));
            if (raw.ParentUri is not null) w.WriteString("parentUri", raw.ParentUri);
            if (raw.Endpoints is { } ep)
            {
                w.WriteStartObject("endpoints");
                WriteStrings(w, "sourceTypes", ep.SourceTypes);
                WriteStrings(w, "targetTypes", ep.TargetTypes);
                w.WriteEndObject();
            }
            w.WriteStartArray("schema");
            // A null schema still writes "schema": [], so the key is present in every payload.
            foreach (SchemaNodeDto node in raw.Schema ?? [])
                WriteNode(w, node);
            w.WriteEndArray();
            if (raw.EnumType is { } et)
            {
                w.WriteStartObject("enumType");
                w.WriteString("keyType", et.KeyType);
                w.WriteStartArray("members");
                foreach (EnumMemberDto m in et.Members ?? [])
                {
                    w.WriteStartObject();
                    w.WriteString("key", m.Key);
                    w.WriteString("name", m.Name);
                    if (m.Label is not null) w.WriteString("label", m.Label);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteNumber("generation", raw.Generation);
            w.WriteString("emitTime", batch.EmitTime);
            w.WriteBoolean("deleted", raw.Deleted);
            w.WriteEndObject();
        }
        // The span is read after the using block, because disposing the writer flushes its pending
        // bytes; reading inside the block could return an incomplete payload.
        return buffer.WrittenSpan.ToArray();
    }

    private static void WriteNode(Utf8JsonWriter w, SchemaNodeDto node)
    {
        w.WriteStartObject();
        w.WriteString("name", node.Name);
        if (node.Uri is not null) w.WriteString("uri", node.Uri);
        if (node.Column is not null) w.WriteString("column", node.Column);
        w.WriteString("typeUri", node.TypeUri);
        w.WriteString("kind", NodeKindName(node.Kind));
        // Written only when true, so a missing key means false.
        if (node.IsTimeAxis) w.WriteBoolean("isTimeAxis", true);
        if (node.EnumTypeUri is not null) w.WriteString("enumTypeUri", node.EnumTypeUri);
        // A null Fields leaves the key out, while an empty list writes "fields": [].
        if (node.Fields is not null)
        {
            w.WriteStartArray("fields");
            foreach (SchemaNodeDto child in node.Fields)
                WriteNode(w, child);
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    private static void WriteStrings(Utf8JsonWriter w, string name, string[]? values)
    {
        w.WriteStartArray(name);
        foreach (string v in values ?? [])
            w.WriteStringValue(v);
        w.WriteEndArray();
    }

    /// <summary>
    /// The fallback arm lower-cases any unlisted member name, so a value named Foo gives "foo"; an
    /// undefined numeric value comes out as its digits.
    /// </summary>
    public static string KindName(TypeKind kind) => kind switch
    {
        TypeKind.Entity => "entity",
        TypeKind.Relationship => "relationship",
        TypeKind.Enum => "enum",
        _ => kind.ToString().ToLowerInvariant(),
    };

    public static string NodeKindName(SchemaNodeKind kind) => kind switch
    {
        SchemaNodeKind.Scalar => "scalar",
        SchemaNodeKind.Compound => "compound",
        SchemaNodeKind.Composite => "composite",
        SchemaNodeKind.Endpoint => "endpoint",
        _ => kind.ToString().ToLowerInvariant(),
    };
}
