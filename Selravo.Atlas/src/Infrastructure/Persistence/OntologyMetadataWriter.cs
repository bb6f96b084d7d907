using System.IO;
using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Rewrites the human-readable description carried on an ontology's own JSON-LD node.
/// </summary>
/// <remarks>
/// <para>
/// An ontology's description is a plain <c>rdfs:comment</c> on its <c>owl:Ontology</c> node.
/// This writer produces the whole new file from the parsed document, so every other property,
/// node, and root entry is carried over unchanged, while the whole file is written in
/// indented form.
/// </para>
/// </remarks>
internal static class OntologyMetadataWriter
{
    /// <summary>
    /// Returns a copy of the file content with the owl:Ontology node's <c>rdfs:comment</c>
    /// replaced by <paramref name="description"/> (trimmed) — added after <c>rdfs:label</c>, or
    /// last, when the node lacks one — or removed when the description is null/empty/whitespace.
    /// Returns null when the content is malformed or has no owl:Ontology node.
    /// </summary>
    public static string? WithDescription(string? content, string? description)
    {
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        // Null here means the comment is to be removed, and any other value is stored trimmed.
        var value = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            return null;
        }

        // The document is disposed on every exit path, because each element read below only stays
        // valid while it is alive.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("@graph", out var graph)
                || graph.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var ontologyIndex = -1;
            var index = 0;
            // Only the first ontology node gets its position recorded; a later one is copied
            // through unchanged.
            foreach (var node in graph.EnumerateArray())
            {
                if (node.ValueKind == JsonValueKind.Object && IsOntologyNode(node))
                {
                    ontologyIndex = index;
                    break;
                }
                index++;
            }

            // Returning null instead of the original content lets callers tell "nothing to change"
            // apart from a rewrite.
            if (ontologyIndex < 0)
            {
                return null;
            }

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                // Root properties are written back in their original order, and only "@graph" is
                // rebuilt.
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Name != "@graph")
                    {
                        property.WriteTo(writer);
                        continue;
                    }

                    writer.WritePropertyName("@graph");
                    writer.WriteStartArray();
                    var nodeIndex = 0;
                    foreach (var node in property.Value.EnumerateArray())
                    {
                        // A position is used instead of a reference because the second enumeration
                        // yields fresh element values.
                        if (nodeIndex == ontologyIndex)
                        {
                            WriteOntologyNode(writer, node, value);
                        }
                        else
                        {
                            node.WriteTo(writer);
                        }

                        nodeIndex++;
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
                // The writer is flushed and closed before the stream is read, so every byte is in
                // the buffer before it is decoded.
                writer.Flush();
            }

            // Because the text is produced by the writer, any original formatting is replaced with
            // indented output.
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// Writes the ontology node, putting <paramref name="description"/> in place of its
    /// <c>rdfs:comment</c>, or right after <c>rdfs:label</c> (otherwise last) when the node
    /// carries no comment; the comment is dropped when <paramref name="description"/> is null.
    /// </summary>
    private static void WriteOntologyNode(Utf8JsonWriter writer, JsonElement node, string? description)
    {
        writer.WriteStartObject();
        var written = false;
        foreach (var property in node.EnumerateObject())
        {
            // Any existing comment is replaced where it stands, keeping its position, or dropped
            // when the description is null.
            if (property.NameEquals("rdfs:comment"))
            {
                if (description != null)
                {
                    writer.WriteString("rdfs:comment", description);
                    written = true;
                }

                continue;
            }

            property.WriteTo(writer);
            // The HasComment check stops a second comment being inserted after the label when a
            // comment appears later in the node.
            if (property.NameEquals("rdfs:label") && description != null && !written && !HasComment(node))
            {
                writer.WriteString("rdfs:comment", description);
                written = true;
            }
        }

        // When the node has neither a comment nor a label, the description is written as the last
        // property.
        if (description != null && !written)
        {
            writer.WriteString("rdfs:comment", description);
        }

        writer.WriteEndObject();
    }

    private static bool HasComment(JsonElement node)
    {
        return node.TryGetProperty("rdfs:comment", out _);
    }

    /// <summary>
    /// True when the node declares itself <c>owl:Ontology</c> in its <c>@type</c> (string or array form).
    /// </summary>
    private static bool IsOntologyNode(JsonElement node)
    {
        if (!node.TryGetProperty("@type", out var type))
        {
            return false;
        }

        if (type.ValueKind == JsonValueKind.String)
        {
            return type.GetString() == "owl:Ontology";
        }

        if (type.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in type.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && item.GetString() == "owl:Ontology")
                {
                    return true;
                }
            }
        }

        return false;
    }
}
