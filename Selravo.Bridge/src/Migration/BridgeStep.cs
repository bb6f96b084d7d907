using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Bridge.Migration;

/// <summary>
/// The <b>v0 → v1</b> migration for <c>bridge.config</c>: the v0 <c>Bridges</c> array becomes a <c>bridges</c>
/// object keyed by a freshly minted <c>brg_</c> id per element. Each entry's <c>Id</c> becomes its <c>name</c>,
/// <c>Type</c>/<c>Enabled</c> move to <c>type</c>/<c>enabled</c>, and every other member rides in the
/// <c>config</c> body. Other root members are carried over and the plugin stamps are set to the baseline.
/// </summary>
internal sealed class BridgeStep : IDocumentMigration
{
    private const string V0RecordsProperty = "Bridges";
    private const string V0IdProperty = "Id";
    private const string V0NameProperty = "Name";

    private static readonly (string V0, string V1)[] CoreFields =
    [
        ("Type", BridgeConfigSchemas.TypeProperty),
        ("Enabled", BridgeConfigSchemas.EnabledProperty),
    ];

    private static readonly HashSet<string> ReservedRootKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "version",
        "schemas",
        BridgeConfigSchemas.RecordsProperty,
        V0RecordsProperty,
    };

    private readonly Func<string> _idFactory;

    internal BridgeStep(Func<string> idFactory) => _idFactory = idFactory;

    /// <summary>Production composition root (<see cref="BridgeMigrationEngine"/>): the real <c>brg_</c> surrogate minter.</summary>
    public BridgeStep()
        : this(BridgeInstanceId.New)
    {
    }

    /// <inheritdoc/>
    public string TargetConfigFile => BridgeConfigSchemas.ConfigFile;

    /// <inheritdoc/>
    public SemVer Version => new(2, 0, 0);

    /// <inheritdoc/>
    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        System.ArgumentNullException.ThrowIfNull(root);

        // The v0 records are read case-insensitively, so "bridges", "Bridges" or "BRIDGES" are all
        // treated as the v0 member.
        var legacy = JsonCase.Get(root, V0RecordsProperty);
        if (legacy is JsonObject)
        {
            // An object here means the records were already migrated; re-running would mint new
            // ids for every instance and break anything keyed on them.
            throw new System.InvalidOperationException(
                "bridge.config v0->v1 invoked on data whose 'Bridges' is already an id-keyed object - refusing to re-migrate (would re-mint every instance id). The version header was likely lost.");
        }

        var bridges = new JsonObject();
        var mintedIds = new HashSet<string>(System.StringComparer.Ordinal);

        // A missing or non-array Bridges yields an empty bridges object rather than an error.
        if (legacy is JsonArray legacyArray)
        {
            foreach (var node in legacyArray)
            {
                if (node is not JsonObject bridge)
                {
                    continue; // a non-object v0 element has no reshape; omitted rather than fabricated
                }

                // Each element mints its own instance key, so the minted ids are unique.
                var mintedId = BridgeInstanceId.MintUnique(mintedIds, _idFactory);
                bridges[mintedId] = Reshape(bridge, mintedId);
            }
        }

        // Rebuild the envelope with order version → schemas → bridges.
        var result = new JsonObject
        {
            ["version"] = "2.0.0",
            ["schemas"] = new JsonObject(),
            [BridgeConfigSchemas.RecordsProperty] = bridges,
        };

        // Reserved keys are skipped because the new envelope already holds them, and the v0 array
        // must not be copied beside the new records.
        foreach (var (key, value) in root)
        {
            if (!ReservedRootKeys.Contains(key))
            {
                // Values are cloned because a JsonNode can have only one parent; moving the
                // original would fail while root still owns it.
                result[key] = value?.DeepClone();
            }
        }

        // Stamp every type present at the baseline version.
        BridgeConfigSchemas.Restamp(result, [], _ => BridgeConfigSchemas.AbsentPluginBaseline);

        return result;
    }

    private static JsonObject Reshape(JsonObject entry, string mintedId)
    {
        var reshaped = new JsonObject();

        // The v0 id value becomes the name when it is non-empty so the operator's label survives;
        // a missing/empty v0 id falls back to the minted id.
        reshaped[BridgeConfigSchemas.NameProperty] = ValueOf(entry, V0IdProperty) is JsonValue idValue
            && idValue.TryGetValue<string>(out var id) && id is { Length: > 0 }
            ? id
            : mintedId;

        foreach (var (v0Name, v1Name) in CoreFields)
        {
            var value = ValueOf(entry, v0Name);
            if (value != null)
            {
                reshaped[v1Name] = value.DeepClone();
            }
        }

        // Everything else rides as native configuration, verbatim.
        var config = new JsonObject();
        // Id and Name are dropped from the body: Id became name, and the v0 Name has no
        // destination.
        foreach (var (key, value) in entry)
        {
            if (!IsV0CoreField(key))
            {
                config[key] = value?.DeepClone();
            }
        }

        // The config body always carries a Subscriptions member, empty when absent.
        if (!config.Any(kv => string.Equals(kv.Key, BridgeConfigSchemas.SubscriptionsProperty, System.StringComparison.OrdinalIgnoreCase)))
        {
            // The check is case-insensitive so a v0 "subscriptions" member is kept as is rather
            // than getting a second empty sibling.
            config[BridgeConfigSchemas.SubscriptionsProperty] = new JsonObject();
        }

        reshaped[BridgeConfigSchemas.ConfigProperty] = config;
        return reshaped;
    }

    /// <summary>Case-insensitive member read (the v0 authors' casing is not a contract).</summary>
    private static JsonNode? ValueOf(JsonObject entry, string property)
    {
        foreach (var (key, value) in entry)
        {
            if (string.Equals(key, property, System.StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    private static bool IsV0CoreField(string key) =>
        string.Equals(key, V0IdProperty, System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(key, V0NameProperty, System.StringComparison.OrdinalIgnoreCase)
        || CoreFields.Any(f => string.Equals(key, f.V0, System.StringComparison.OrdinalIgnoreCase));
}
