using System.Collections;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Adds the <c>owl:minCardinality 0</c> filler to bare <c>owl:Restriction</c> nodes in a TBO JSON-LD
/// document — restrictions that name an <c>owl:onProperty</c> but carry no <c>owl</c> cardinality or
/// value facet. No other facet is invented — the omitted bounds already denote [0, *]; only the explicit
/// filler is supplied.
/// </summary>
public static class AttachmentRestrictionNormalizer
{
    private static readonly HashSet<string> FacetLocalNames = new(StringComparer.Ordinal)
    {
        "minCardinality", "maxCardinality", "cardinality", "allValuesFrom", "someValuesFrom",
        "hasValue", "qualifiedCardinality", "minQualifiedCardinality", "maxQualifiedCardinality"
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        // Preserve non-ASCII characters verbatim instead of re-encoding them as \uXXXX escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Adds the missing <c>owl:minCardinality 0</c> filler to every bare <c>owl:Restriction</c> listed
    /// under the <c>rdfs:subClassOf</c> of a node in the document's <c>@graph</c>. Returns <c>false</c>
    /// when nothing needed repair, the document is not parseable JSON, or it has no <c>@graph</c>.
    /// </summary>
    public static bool TryAddMissingFillers(string json, out string normalized)
    {
        normalized = json;
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        if (root is not JsonObject rootObject || rootObject["@graph"] is not { } graph)
            return false;

        // A count of zero means the input string is returned unchanged and the method reports
        // false, so callers can skip rewriting the file.
        int repaired = 0;
        foreach (var entry in EnumerateObjects(graph))
        {
            if (entry["rdfs:subClassOf"] is not { } superClasses)
                continue;
            foreach (var superClass in EnumerateObjects(superClasses))
            {
                if (!IsBareAttachmentRestriction(superClass))
                    continue;
                // The value is written as a typed JSON-LD literal: for example
                // {"@type":"xsd:nonNegativeInteger","@value":"0"}.
                superClass["owl:minCardinality"] = new JsonObject
                {
                    ["@type"] = "xsd:nonNegativeInteger",
                    ["@value"] = "0"
                };
                repaired++;
            }
        }

        if (repaired == 0)
            return false;

        // The document is re-serialized only when something was repaired. Indented output also
        // reformats the untouched parts of the document.
        normalized = root.ToJsonString(WriteOptions);
        return true;
    }

    /// <summary>
    /// Structural test for the bare shape: an <c>owl:Restriction</c> whose <c>@type</c> resolves to the
    /// <c>Restriction</c> local name and whose payload names an <c>owl:onProperty</c>. Any
    /// <c>owl:min/max/…Cardinality</c>, <c>owl:someValuesFrom</c>, <c>owl:allValuesFrom</c> or
    /// <c>owl:hasValue</c> key disqualifies it (the shape is legitimately filled already, or is a
    /// Value-typed/cardinality restriction this repair must not touch).
    /// </summary>
    private static bool IsBareAttachmentRestriction(JsonObject entry)
    {
        if (!ResolvesTo(entry["@type"], "Restriction"))
            return false;

        bool hasOnProperty = false;
        // Keys are compared by local name only, so owl:minCardinality, a full IRI ending in
        // #minCardinality, and a bare "minCardinality" all count as a facet.
        foreach (var (key, _) in entry)
        {
            var local = LocalName(key);
            if (local == "onProperty")
            {
                hasOnProperty = true;
                continue;
            }
            if (FacetLocalNames.Contains(local))
                return false;
        }

        return hasOnProperty;
    }

    private static bool ResolvesTo(JsonNode? typeValue, string localName)
    {
        switch (typeValue)
        {
            // A non-string @type value, such as a number or an object, matches nothing.
            case JsonValue value when value.TryGetValue<string>(out var single):
                return LocalName(single) == localName;
            case JsonArray array:
                foreach (var item in array)
                {
                    if (item is JsonValue itemValue && itemValue.TryGetValue<string>(out var name) && LocalName(name) == localName)
                        return true;
                }
                return false;
            default:
                return false;
        }
    }

    private static string LocalName(string term)
    {
        int idx = term.LastIndexOfAny(['#', '/', ':']);
        return idx < 0 ? term : term[(idx + 1)..];
    }

    /// <summary>Treats a JSON-LD expanded-form node as a sequence of node objects — a bare object folds in as one.</summary>
    private static IEnumerable<JsonObject> EnumerateObjects(JsonNode? node)
    {
        // Any other node kind, including null or a scalar, yields nothing.
        switch (node)
        {
            case JsonObject obj:
                yield return obj;
                yield break;
            case JsonArray array:
                foreach (var item in array)
                    if (item is JsonObject itemObj)
                        yield return itemObj;
                yield break;
        }
    }
}
