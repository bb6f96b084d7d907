using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Compilation;

internal static class JsonLdMetadata
{
    /// <summary>
    /// Pulls <c>rdfs:label</c> and <c>rdfs:comment</c> from a JSON-LD document.
    /// Prefers the value on the <c>owl:Ontology</c> typed node (per-domain
    /// metadata block); falls back to the first node that carries either field
    /// (registry-shape JSON-LD with no Ontology block).
    /// </summary>
    public static (string? Label, string? Comment) ReadLabelAndComment(string jsonldContent)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonldContent);
            // A missing "@graph", or one that is not an array, gives no metadata instead of an
            // error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("@graph", out var graph) ||
                graph.ValueKind != JsonValueKind.Array)
            {
                return (null, null);
            }

            (string? Label, string? Comment)? fallback = null;
            foreach (var node in graph.EnumerateArray())
            {
                // Non-object entries and values that are not strings are ignored, so a non-string
                // label counts as absent.
                if (node.ValueKind != JsonValueKind.Object) continue;
                var label = node.TryGetProperty("rdfs:label", out var l) && l.ValueKind == JsonValueKind.String
                    ? l.GetString()
                    : null;
                var comment = node.TryGetProperty("rdfs:comment", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString()
                    : null;
                // Nodes with neither field are skipped, so they can never become the fallback.
                if (label is null && comment is null) continue;

                // Only a plain string "@type" is recognised; an array of types will not match
                // "owl:Ontology".
                var isOntology = node.TryGetProperty("@type", out var type) &&
                                 type.ValueKind == JsonValueKind.String &&
                                 type.GetString() == "owl:Ontology";
                // The Ontology node wins outright, even when it comes after the fallback node.
                if (isOntology) return (label, comment);

                // Keeps the first qualifying node only; later ones never replace it.
                fallback ??= (label, comment);
            }

            return fallback ?? (null, null);
        }
        catch (JsonException)
        {
            // Malformed JSON reads as "no metadata" rather than throwing.
            return (null, null);
        }
    }
}
