/*
 * Migrates a legacy sources.config, where each top-level key is a section mapping source names to
 * settings, into the version-2 layout with one record per source under "sources". Each source gets
 * a new id and is marked enabled. Its type comes from the legacy keys that plugins declare, or
 * from the section key itself. Its settings are copied, and any Auth block is passed to
 * LegacyConnectionAuth.Lift. A schemas header then lists each type found, paired with the current
 * release version.
 */
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Migration.Sources;

internal sealed class SourcesStep : IDocumentMigration
{
    /// <summary>
    /// These keys are skipped when scanning sections, so a section named "schemas" or "version" is
    /// never migrated as a source type.
    /// </summary>
    private static readonly HashSet<string> ReservedKeys = new(StringComparer.Ordinal) { "version", "schemas", "sources" };
    private readonly Func<string> _idFactory;
    private readonly IReadOnlyDictionary<string, string> _legacyKeyToType;

    public SourcesStep(Func<string> idFactory, IReadOnlyDictionary<string, string> legacyKeyToType)
    {
        _idFactory = idFactory;
        _legacyKeyToType = legacyKeyToType;
    }

    public SourcesStep(IEnumerable<ISourcePluginModule> modules)
        : this(SourceId.New, BuildLegacyKeyMap(modules))
    {
    }

    private static IReadOnlyDictionary<string, string> BuildLegacyKeyMap(IEnumerable<ISourcePluginModule> modules)
    {
        // The lookup ignores letter case, so "Sql" and "sql" map to the same type; if two modules
        // claim the same key, the later one wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in modules)
        {
            if (module is not ILegacyConfigKeys legacy)
            {
                continue;
            }

            foreach (var key in legacy.LegacyConfigKeys)
            {
                map[key] = ((IPluginModule)module).TypeName;
            }
        }

        return map;
    }

    public string TargetConfigFile => "sources.config";
    public SemVer Version => new(2, 0, 0);

    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        if (root["sources"] is JsonObject)
        {
            throw new InvalidOperationException(
                "sources.config v0->v1 invoked on data that already has a 'sources' object - " +
                "refusing to re-migrate (would regenerate ids and orphan references). " +
                "The version header was likely lost.");
        }

        var sources = new JsonObject();
        var assigned = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (key, node) in root)
        {
            if (ReservedKeys.Contains(key))
            {
                continue;
            }

            if (node is not JsonObject sectionObj)
            {
                continue;
            }

            // A section key that no plugin claims is used as the type as written. For example, a
            // "Files" section gives type "Files".
            var type = _legacyKeyToType.TryGetValue(key, out var t) ? t : key;

            foreach (var (name, payload) in sectionObj)
            {
                var id = NextUniqueId(assigned);

                // Payloads that are not objects, such as strings or numbers, are deep-cloned
                // without auth handling, and a null payload stays null.
                sources[id] = new JsonObject
                {
                    ["name"] = name,
                    ["type"] = type,
                    ["enabled"] = true,
                    ["config"] = payload is JsonObject payloadObj
                        ? WithAuthMode(payloadObj, id, ctx.HostClientId)
                        : payload?.DeepClone(),
                };
            }
        }

        return new JsonObject
        {
            ["version"] = ReleaseVersion.Current.ToJson(),
            ["schemas"] = BuildSchemasHeader(sources),
            ["sources"] = sources,
        };
    }

    private JsonNode? WithAuthMode(JsonObject payload, string id, string? hostClientId)
    {
        // The payload is cloned so Lift can edit the auth block without touching the legacy input.
        var cloned = (JsonObject)payload.DeepClone();

        // Takes the first property named Auth in any letter case; FirstOrDefault yields a default
        // pair with a null key when none matches.
        var (key, authNode) = cloned.FirstOrDefault(p => string.Equals(p.Key, "Auth", StringComparison.OrdinalIgnoreCase));
        if (key is null || authNode is not JsonObject auth)
        {
            return cloned;
        }

        // The path names the record by its new id and keeps the original casing of the Auth key.
        LegacyConnectionAuth.Lift(
            auth,
            pascal: true,
            TargetConfigFile,
            path: $"sources:{id}:config:{key}",
            hostClientId);

        return cloned;
    }

    private string NextUniqueId(HashSet<string> assigned)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var candidate = _idFactory();
            if (assigned.Add(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException("Could not generate a unique source id after 100 attempts.");
    }

    private static JsonObject BuildSchemasHeader(JsonObject sources)
    {
        var schemas = new JsonObject();

        foreach (var (_, node) in sources)
        {
            // Every entry was built by Up with a string type, so the cast and the null-forgiving
            // reads hold here.
            var entry = (JsonObject)node!;
            var type = entry["type"]!.GetValue<string>();
            // Only the first source of each type adds an entry, and later sources of the same type
            // leave it as it is.
            if (schemas[type] is null)
            {
                schemas[type] = ReleaseVersion.Current.ToJson();
            }
        }

        return schemas;
    }
}
