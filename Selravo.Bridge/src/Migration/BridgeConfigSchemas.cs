using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Bridge.Migration;

/// <summary>
/// The bridge.* document shape and its per-type schema-version axis, shared by the legacy migration and the
/// runtime restamp. <c>type</c> is the record discriminator and <c>config</c> is the plugin's native body.
/// </summary>
internal static class BridgeConfigSchemas
{
    /// <summary>The bridge.config file name.</summary>
    public const string ConfigFile = "bridge.config";

    /// <summary>The records leaf.</summary>
    public const string RecordsProperty = "bridges";

    /// <summary>The record-discriminator field (selects a concrete bridge implementation).</summary>
    public const string TypeProperty = "type";

    /// <summary>The operator-facing label of a record.</summary>
    public const string NameProperty = "name";

    /// <summary>The description of a record.</summary>
    public const string DescriptionProperty = "description";

    /// <summary>The enable flag of a record.</summary>
    public const string EnabledProperty = "enabled";

    /// <summary>Carries the plugin's own native config body.</summary>
    public const string ConfigProperty = "config";

    /// <summary>The <c>config</c> member that holds a record's subscription entries.</summary>
    public const string SubscriptionsProperty = "Subscriptions";

    /// <summary>Root members left out of the top-up.</summary>
    public static readonly string[] TopUpExclusions = ["version", "schemas", RecordsProperty];

    /// <summary>The schema version used for a type without a plugin stamp.</summary>
    public static readonly SemVer AbsentPluginBaseline = SchemaAxis.AbsentPluginBaseline;

    /// <summary>The bridge axis: a per-type axis over the <c>bridges</c> records, discriminated by <c>type</c>.</summary>
    public static readonly SchemaAxis Axis = new(ConfigFile, [RecordsProperty], TypeProperty);

    /// <summary>Bridge instance types authored in the document, records order.</summary>
    public static IReadOnlyList<string> TypesPresent(JsonObject root) => Axis.TypesPresent(root);

    /// <summary>Restamps the per-type schema maps from the given current versions.</summary>
    public static void Restamp(JsonObject root, IReadOnlyCollection<string> typesBefore, Func<string, SemVer> currentVersionForType) => Axis.Restamp(root, typesBefore, currentVersionForType);

    /// <summary>Resolves the current schema version of each type from the given plugin migration chains.</summary>
    public static Func<string, SemVer> CurrentVersionResolver(IEnumerable<IPluginSchemaMigrations> chains) => Axis.CurrentVersionResolver(chains);
}
