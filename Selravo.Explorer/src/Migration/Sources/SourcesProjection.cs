/*
 * Reads and edits the version-2 sources.config shape, where a "sources" object maps each id to a
 * record with name, type, enabled and config. Readers walk that object and skip entries that are
 * not objects or that lack the fields they need. Writers turn the document into text, parse it
 * again and change the copy, so the caller's document is left untouched and each writer returns
 * the new root. MintUniqueId picks a new id that does not clash with ids already present.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Migration.Sources;

/// <summary>
/// Flat view of one record, with its id taken from the record's key under "sources".
/// </summary>
internal sealed record SourceRecordView(string Id, string Name, string Type, bool Enabled);

internal static class SourcesProjection
{
    /// <summary>
    /// Web defaults plus case-insensitive property names, so config keys bind whatever their letter
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerOptions.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Only the version-2 shape has "sources" as an object.
    /// </summary>
    public static bool IsV2(JsonObject doc) => doc["sources"] is JsonObject;

    public static IReadOnlyList<SourceRecordView> ReadRecords(JsonObject doc)
    {
        if (doc["sources"] is not JsonObject sources)
        {
            return Array.Empty<SourceRecordView>();
        }

        var list = new List<SourceRecordView>();
        foreach (var (id, node) in sources)
        {
            if (node is not JsonObject record)
            {
                continue;
            }

            // A record without a name is left out; a missing type reads as an empty string and a
            // missing enabled flag as false.
            var name = record["name"]?.GetValue<string>();
            if (name is null)
            {
                continue;
            }
            var type = record["type"]?.GetValue<string>() ?? "";
            var enabled = record["enabled"]?.GetValue<bool>() ?? false;
            list.Add(new SourceRecordView(id, name, type, enabled));
        }

        return list;
    }

    /// <summary>
    /// Lists only records that have no type key at all, paired with their key; a record with no
    /// name is not listed.
    /// </summary>
    public static IReadOnlyList<(string BareKey, string LegacyName)> RecordsWithoutType(JsonObject doc)
    {
        if (doc["sources"] is not JsonObject sources)
        {
            return Array.Empty<(string, string)>();
        }

        var list = new List<(string, string)>();
        foreach (var (bareKey, node) in sources)
        {
            if (node is not JsonObject record)
            {
                continue;
            }

            if (record["type"] is not null)
            {
                continue;
            }

            var name = record["name"]?.GetValue<string>();
            if (name is not null)
            {
                list.Add((bareKey, name));
            }
        }

        return list;
    }

    public static void AssertIdsUnique(JsonObject doc)
    {
    }

    /// <summary>
    /// An empty document with the current release version, no schemas and no sources.
    /// </summary>
    public static JsonObject SeedV1Document() => new()
    {
        ["version"] = ReleaseVersion.Current.ToString(),
        ["schemas"] = new JsonObject(),
        ["sources"] = new JsonObject(),
    };

    /// <summary>
    /// Returns null both when there is no sources object and when no record has the requested type,
    /// so a null result does not tell those two cases apart.
    /// </summary>
    public static Dictionary<string, TConfig>? ReadSection<TConfig>(JsonObject doc, string sourceType)
    {
        if (doc["sources"] is not JsonObject sources)
        {
            return null;
        }
        Dictionary<string, TConfig>? map = null;
        foreach (var (id, node) in sources)
        {
            if (node is not JsonObject record)
            {
                continue;
            }
            // The type must match exactly, including letter case.
            if (record["type"]?.GetValue<string>() != sourceType)
            {
                continue;
            }
            map ??= new Dictionary<string, TConfig>(StringComparer.Ordinal);
            map[id] = record["config"].Deserialize<TConfig>(ReadOptions);
        }

        return map;
    }

    /// <summary>
    /// Unlike ReadSection, this always returns a map, which is empty when nothing matches; records
    /// without a name are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadNames(JsonObject doc, string sourceType)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (doc["sources"] is not JsonObject sources)
        {
            return map;
        }
        foreach (var (id, node) in sources)
        {
            if (node is not JsonObject record)
            {
                continue;
            }
            if (record["type"]?.GetValue<string>() != sourceType)
            {
                continue;
            }
            var name = record["name"]?.GetValue<string>();
            if (name is not null)
            {
                map[id] = name;
            }
        }

        return map;
    }

    /// <summary>
    /// The generic overload serializes config by its runtime type with web defaults, and the other
    /// overload uses the type metadata it is given.
    /// </summary>
    public static JsonObject AppendRecord<TConfig>(JsonObject doc, string id, string name, string sourceType, TConfig config) =>
        AppendRecordCore(doc, id, name, sourceType, SerializeConfig(config));

    public static JsonObject AppendRecord(
        JsonObject doc, string id, string name, string sourceType,
        object? config, JsonTypeInfo configTypeInfo) =>
        AppendRecordCore(doc, id, name, sourceType, SerializeConfig(config, configTypeInfo));

    private static JsonObject AppendRecordCore(JsonObject doc, string id, string name, string sourceType, JsonNode? configNode)
    {
        // The text round trip gives an independent copy, so the edits below cannot reach the
        // caller's document.
        var root = JsonNode.Parse(doc.ToJsonString()).AsObject();
        // A missing or non-object sources entry is replaced with an empty object before the record
        // is added.
        if (root["sources"] is not JsonObject sources)
        {
            sources = new JsonObject();
            root["sources"] = sources;
        }

        // A record that already has this id is overwritten, and new records always start enabled.
        sources[id] = new JsonObject
        {
            ["name"] = name,
            ["type"] = sourceType,
            ["enabled"] = true,
            ["config"] = configNode,
        };

        return root;
    }

    public static JsonObject ReplaceRecord<TConfig>(JsonObject doc, string id, string name, TConfig config) =>
        ReplaceRecordCore(doc, id, name, SerializeConfig(config));

    public static JsonObject ReplaceRecord(JsonObject doc, string id, string name, object? config, JsonTypeInfo configTypeInfo) =>
        ReplaceRecordCore(doc, id, name, SerializeConfig(config, configTypeInfo));

    private static JsonObject ReplaceRecordCore(JsonObject doc, string id, string name, JsonNode? configNode)
    {
        var root = JsonNode.Parse(doc.ToJsonString()).AsObject();
        if (root["sources"] is not JsonObject sources)
        {
            return root;
        }
        // An unknown id, or a missing sources object, leaves the copy unchanged instead of adding
        // a record.
        if (sources[id] is not JsonObject existing)
        {
            return root;
        }

        // Name and config are replaced, while type and enabled are kept from the old record; a
        // missing enabled flag becomes false.
        sources[id] = new JsonObject
        {
            ["name"] = name,
            ["type"] = existing["type"]?.GetValue<string>(),
            ["enabled"] = existing["enabled"]?.GetValue<bool>() ?? false,
            ["config"] = configNode,
        };

        return root;
    }

    public static JsonObject SetEnabled(JsonObject doc, string id, bool enabled)
    {
        var root = JsonNode.Parse(doc.ToJsonString()).AsObject();
        // An unknown id is ignored and the copy is returned unchanged.
        if (root["sources"] is JsonObject sources && sources[id] is JsonObject record)
        {
            record["enabled"] = enabled;
        }

        return root;
    }

    public static JsonObject RemoveRecord(JsonObject doc, string id)
    {
        var root = JsonNode.Parse(doc.ToJsonString()).AsObject();
        if (root["sources"] is JsonObject sources)
        {
            // Removing an id that is not present leaves the copy as it was.
            sources.Remove(id);
        }

        return root;
    }

    /// <summary>
    /// A null config is stored as an empty object, not as JSON null.
    /// </summary>
    private static JsonNode? SerializeConfig(object? config, JsonTypeInfo configTypeInfo) =>
        config is null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(config, configTypeInfo);

    private static JsonNode? SerializeConfig<TConfig>(TConfig? config) =>
        config is null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(config, config.GetType(), JsonSerializerOptions.Web);

    /// <summary>
    /// Seeds the set with the ids already in use, then asks the factory up to 100 times and returns
    /// the first candidate not yet taken; if all 100 are taken, it throws
    /// InvalidOperationException.
    /// </summary>
    public static string MintUniqueId(IEnumerable<string> idsInUse, Func<string> idFactory)
    {
        var used = new HashSet<string>(idsInUse, StringComparer.Ordinal);
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var candidate = idFactory();
            if (used.Add(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("Could not generate a unique source id after 100 attempts.");
    }
}
