using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Best-effort, read-only extraction of facts from an ontology's JSON-LD file.
/// </summary>
/// <remarks>
/// <para>
/// Reads the ontology's own description or its dependency names. Failures (missing file,
/// malformed JSON, absent fields) never throw — callers get <c>null</c> / an empty list.
/// </para>
/// </remarks>
internal static class OntologyMetadataReader
{
    /// <summary>
    /// Reads the human-readable description from the file at <paramref name="jsonldPath"/>.
    /// </summary>
    public static string? ReadDescriptionFromPath(string? jsonldPath)
    {
        // A missing file is treated the same as a file with no description.
        if (string.IsNullOrEmpty(jsonldPath) || !File.Exists(jsonldPath))
        {
            return null;
        }

        try
        {
            return ReadDescription(File.ReadAllText(jsonldPath));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the <c>rdfs:comment</c> carried on the ontology's own <c>owl:Ontology</c> node.
    /// </summary>
    public static string? ReadDescription(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            // Only the "@graph" array form is read; a document whose root is a single node yields
            // null.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("@graph", out var graph)
                || graph.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var node in graph.EnumerateArray())
            {
                // The first owl:Ontology node that carries a string comment wins, so a later one
                // is never read.
                if (node.ValueKind != JsonValueKind.Object
                    || !IsOntologyNode(node)
                    || !node.TryGetProperty("rdfs:comment", out var comment)
                    || comment.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var text = comment.GetString();
                // A comment that is blank or all whitespace counts as no description.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is "no description available", not a failure.
        }

        return null;
    }

    /// <summary>
    /// Reads the ontology's own context-reference entries (dependency names) from a JSON-LD file.
    /// </summary>
    public static IReadOnlyList<string> ReadDependencyNamesFromPath(string? jsonldPath)
    {
        if (string.IsNullOrEmpty(jsonldPath) || !File.Exists(jsonldPath))
        {
            return System.Array.Empty<string>();
        }

        try
        {
            return ReadDependencyNames(File.ReadAllText(jsonldPath));
        }
        catch (IOException)
        {
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Reads the ontology's own context-reference entries (dependency names): the trailing
    /// filename component of each string in the root <c>@context</c> array, de-duplicated
    /// case-insensitively, in document order.
    /// </summary>
    public static IReadOnlyList<string> ReadDependencyNames(string? content)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(content))
        {
            return System.Array.Empty<string>();
        }

        // Duplicates are compared without regard to case, so "Core" and "core.jsonld" give a
        // single entry that keeps the first spelling.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(content);
            // A single string or object "@context" is not an array, so it yields no dependencies.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("@context", out var context)
                || context.ValueKind != JsonValueKind.Array)
            {
                // The empty list goes back through the same path as the not-found case, keeping
                // the method free of null results.
                return result;
            }

            foreach (var entry in context.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                // Only the last path part without its extension is kept, so "../libs/units.jsonld"
                // gives "units".
                var name = System.IO.Path.GetFileNameWithoutExtension(entry.GetString());
                if (!string.IsNullOrEmpty(name) && seen.Add(name))
                {
                    result.Add(name);
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is "no dependencies recorded", not a failure.
        }

        return result;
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
            // The match is exact and case-sensitive, and a full IRI form of the type is not
            // recognised.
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
