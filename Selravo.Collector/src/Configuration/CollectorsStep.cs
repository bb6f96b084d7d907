using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Collector.Configuration;

/// <summary>
/// The collector configuration document's structural rebuild: the legacy <c>Collectors</c> array becomes
/// an id-keyed <c>collectors</c> object with a freshly minted id per collector, its historian links
/// resolved through the recorded historian remaps, and a schemas header per distinct type.
/// </summary>
internal sealed class CollectorsStep : IDocumentMigration
{
    private const string LegacyRecordsProperty = "Collectors";
    private const string LegacyIdProperty = "Id";
    private const string LegacyTypeProperty = "Type";
    private const string LegacyActiveProperty = "Active";
    private const string LegacyDatasetProperty = "Dataset";
    private const string LegacyHistorianIdsProperty = "HistorianIds";
    private const string LegacySettingsProperty = "Settings";

    private readonly Func<string> _collectorIdFactory;

    public CollectorsStep()
        : this(CollectorId.New)
    { }

    public CollectorsStep(Func<string> collectorIdFactory)
    {
        _collectorIdFactory = collectorIdFactory;
    }

    /// <inheritdoc />
    public string TargetConfigFile => CollectorsConfigMigration.CollectorsConfigFileName;

    /// <inheritdoc />
    public SemVer Version => new(2, 0, 0);

    /// <inheritdoc />
    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // Idempotence guard: an id-keyed collectors object is the already-migrated shape.
        var legacyCollectors = CaseInsensitive(root, LegacyRecordsProperty);
        // Re-running on an id-keyed object would mint new ids and break every historian link that
        // points to the old ones, so it throws instead.
        if (legacyCollectors is JsonObject)
        {
            throw new InvalidOperationException(
                "collectors.config v0→v1 invoked on data whose collector collection is already an id-keyed "
                + "object - refusing to re-migrate (would regenerate ids and orphan every historian link). "
                + "The version header was likely lost.");
        }

        var collectors = new JsonObject();
        // Ids assigned so far; seeded across the legacy array walk.
        var assignedIds = new HashSet<string>(StringComparer.Ordinal);

        // A missing or non-array legacy value yields an empty collectors object plus the version
        // and schemas headers.
        if (legacyCollectors is JsonArray entries)
        {
            AppendCollectorsFromArray(entries, collectors, assignedIds, ctx);
        }

        return new JsonObject
        {
            ["version"] = ReleaseVersion.Current.ToJson(),
            ["schemas"] = BuildSchemasHeader(collectors),
            ["collectors"] = collectors,
        };
    }

    private void AppendCollectorsFromArray(JsonArray entries, JsonObject collectors, HashSet<string> assignedIds, IMigrationContext ctx)
    {
        foreach (var node in entries)
        {
            // Non-object entries are dropped silently.
            if (node is not JsonObject legacy)
            {
                continue;
            }

            // The legacy Id becomes the display name; entries without one are all named
            // "collector", and duplicate names are allowed because records are keyed by fresh ids.
            var sequenceId = CaseInsensitive(legacy, LegacyIdProperty)?.GetValue<string>() ?? "collector";

            // The id is minted fresh and never taken from the legacy Id, so every run with the
            // default factory gives different keys.
            var id = NextUniqueId(assignedIds, _collectorIdFactory);

            var record = new JsonObject
            {
                ["name"] = sequenceId,
                ["type"] = CaseInsensitive(legacy, LegacyTypeProperty)?.GetValue<string>(),
                ["enabled"] = CaseInsensitive(legacy, LegacyActiveProperty)?.GetValue<bool>() ?? false,
            };

            var dataset = CaseInsensitive(legacy, LegacyDatasetProperty)?.GetValue<string>();
            if (CaseInsensitive(legacy, LegacyHistorianIdsProperty) is JsonArray ids
                && LinksFrom(ids, dataset, ctx) is { Count: > 0 } links)
            {
                record["historians"] = links;
            }

            if (CaseInsensitive(legacy, LegacySettingsProperty) is { } settings)
            {
                // Cloned because a JsonNode can have only one parent and the legacy tree still
                // owns this node.
                record["config"] = settings.DeepClone();
            }

            collectors[id] = record;
        }
    }

    /// <summary>
    /// Each referenced historian name → a link to its remapped historian id (the name itself when no
    /// remap was recorded), carrying the collector's dataset when it has one.
    /// </summary>
    private static JsonArray LinksFrom(JsonArray historianNames, string? dataset, IMigrationContext ctx)
    {
        var links = new JsonArray();
        foreach (var node in historianNames)
        {
            var name = node?.GetValue<string>();
            if (name is not { Length: > 0 })
            {
                continue;
            }

            // An unresolved name is kept as the id, so the link still names the historian but will
            // not match a historian key.
            var link = new JsonObject { ["id"] = ctx.ResolveRemap(CollectorsConfigMigration.HistoriansConfigFileName, name) ?? name };
            // Every link carries the same dataset, because the legacy schema holds one dataset per
            // collector.
            if (dataset is not null)
            {
                link["dataset"] = dataset;
            }

            links.Add(link);
        }

        return links;
    }

    /// <summary>Fresh prefixed id not already assigned in this scope.</summary>
    private static string NextUniqueId(HashSet<string> assigned, Func<string> factory) =>
        SurrogateId.MintUnique("col_", assigned, factory);

    private static JsonNode? CaseInsensitive(JsonObject node, string name) =>
        node.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Type-string → version header over the migrated records (one entry per distinct type).</summary>
    private static JsonObject BuildSchemasHeader(JsonObject collectors)
    {
        var header = new JsonObject();
        foreach (var (_, node) in collectors)
        {
            // Null, empty or whitespace types get no header entry, and the first occurrence of a
            // type adds the only entry for it.
            if (node?["type"]?.GetValue<string>() is { } type && !string.IsNullOrWhiteSpace(type) && header[type] is null)
            {
                header[type] = ReleaseVersion.Current.ToJson();
            }
        }

        return header;
    }
}
