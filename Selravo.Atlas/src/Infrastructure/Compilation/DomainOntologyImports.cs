/*
 * Extracts referenced library ids, meaning file names without extension, from the "@context" of
 * JSON-LD text. Malformed JSON makes JsonDocument.Parse throw.
 */
namespace Selravo.Atlas.Infrastructure.Compilation;

using System.Text.Json;

internal static class DomainOntologyImports
{

    /// <summary>
    /// Reads only top-level string entries of an array context that contain "libraries/" (ordinal,
    /// case-sensitive). "../libraries/units.jsonld" yields "units"; a context that is not an array
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Parse(string ontologyJson)
    {
        using JsonDocument document = JsonDocument.Parse(ontologyJson);

        var ids = new List<string>();
        if (document.RootElement.TryGetProperty("@context", out JsonElement context) &&
            context.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement entry in context.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                string? uri = entry.GetString();
                if (uri is null || !uri.Contains("libraries/"))
                {
                    continue;
                }

                ids.Add(Path.GetFileNameWithoutExtension(uri));
            }
        }

        return ids;
    }

    public static IReadOnlyList<string> ParseLibraryRefs(string libraryJson)
    {
        using JsonDocument document = JsonDocument.Parse(libraryJson);

        var imports = new List<string>();
        if (document.RootElement.TryGetProperty("@context", out JsonElement context))
        {
            CollectLibraryRefs(context, imports);
        }

        return imports;
    }

    /// <summary>
    /// Recurses through nested arrays and accepts strings ending in ".jsonld" in any letter case,
    /// so a lone string context also counts. Objects and other value kinds are ignored.
    /// </summary>
    private static void CollectLibraryRefs(JsonElement context, List<string> imports)
    {
        switch (context.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (JsonElement value in context.EnumerateArray())
                {
                    CollectLibraryRefs(value, imports);
                }
                break;
            case JsonValueKind.String:
                string? uri = context.GetString();
                if (uri is not null && uri.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase))
                {
                    imports.Add(Path.GetFileNameWithoutExtension(uri));
                }
                break;
        }
    }
}
