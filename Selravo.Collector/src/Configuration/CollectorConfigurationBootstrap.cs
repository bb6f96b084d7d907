using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Collector.Configuration;

/// <summary>
/// Boot-time helpers for the Collector's settings files: the node-local
/// <c>settings.json</c> (the version two-stage migration) and the
/// config-map documents such as <c>collectors.json</c> (compose and top-up),
/// all operating on JSON text.
/// </summary>
internal static class CollectorConfigurationBootstrap
{
    /// <summary>
    /// The top-level keys a top-up of the given config-map stem leaves out, so that
    /// fields this binary deliberately omits (see
    /// <see cref="CollectorsConfigSchemas.TopUpExclusions"/>) are not added back.
    /// </summary>
    public static IReadOnlyCollection<string> TopUpExclusionsFor(string stem) => stem switch
    {
        "collectors" => CollectorsConfigSchemas.TopUpExclusions,
        "historians" => HistoriansConfigSchemas.TopUpExclusions,
        "settings" => SettingsDocument.NonDefaultAxes.ToArray(),
        _ => [],
    };

    /// <summary>
    /// The version two-stage migration for this Collector's node-local settings -
    /// its own stem's shared <see cref="SettingsDocument.Migrate"/> path, the one
    /// contribution being <see cref="CollectorSettings"/>. Rewrites the file, keeping
    /// a backup, when it migrates; if that write fails the migrated document is
    /// used from memory for this boot.
    /// </summary>
    public static MigrateOutcome MigrateSettings(string targetPath)
    {
        // A missing file is left for compose to create, so migration reports nothing rather than
        // failing.
        if (!File.Exists(targetPath))
        {
            return MigrateOutcome.Nothing;
        }

        string current;

        try
        {
            current = File.ReadAllText(targetPath);
        }
        catch (Exception ex)
        {
            // An unreadable file stops the boot instead of being treated as absent, so it is never
            // recomposed over existing settings.
            throw new ConfigurationFileUnreadableException(Path.GetFileName(targetPath), targetPath, ex);
        }

        var migrated = SettingsDocument.Migrate(current, [new CollectorSettings()]);

        // When the version did not advance nothing is written, so an up-to-date file keeps its
        // timestamp and gets no backup.
        if (!migrated.Moved)
        {
            return MigrateOutcome.Nothing;
        }

        try
        {
            // The backup is tagged with the version before migration, so each schema step leaves
            // its own recoverable copy.
            ConfigFileWriter.WriteWithBackup(targetPath, migrated.Json, migrated.VersionBefore);

            return new MigrateOutcome(migrated.VersionBefore, migrated.VersionAfter, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new MigrateOutcome(
                migrated.VersionBefore,
                migrated.VersionAfter,
                migrated.Json,
                $"{targetPath} could not be migrated on disk ({ex.Message}); the migrated document is being used from memory for this boot only.");
        }
    }

    /// <summary>
    /// Composes the target file when it doesn't exist yet: the base document with
    /// the overlay applied over it, written without a backup (the file doesn't
    /// exist yet, so there is no previous version to retain). If the write fails
    /// the composed document is used from memory for this boot.
    /// </summary>
    public static ComposeOutcome ComposeIfMissing(
        string targetPath,
        string baseJson,
        string overlayJson,
        SchemaAxis? schemaAxis = null)
    {
        if (File.Exists(targetPath))
        {
            return ComposeOutcome.AlreadyPresent;
        }

        // Composition happens before any disk access, so the in-memory fallback always has a full
        // document.
        var composed = ConfigurationComposer.Compose(baseJson, overlayJson, schemaAxis);

        try
        {
            var directory = Path.GetDirectoryName(targetPath);

            // A bare file name has no directory part, and creating an empty path would throw.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            ConfigFileWriter.WriteAtomic(targetPath, composed.Json);

            return new ComposeOutcome(true, composed.OverlayApplied, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ComposeOutcome(
                false,
                composed.OverlayApplied,
                composed.Json,
                $"{targetPath} could not be written ({ex.Message}); the composed document is being used from memory for this boot only.");
        }
    }

    /// <summary>
    /// The per-node top-up the version migration deliberately does not carry: adds
    /// keys present in <paramref name="baseJson"/> but missing from the target file,
    /// without overwriting or deleting anything already there. <paramref name="exclusions"/>
    /// are pruned from a copy of <paramref name="baseJson"/> first, so those keys
    /// (see <see cref="CollectorsConfigSchemas.TopUpExclusions"/>) are never added.
    /// </summary>
    public static TopUpOutcome TopUp(string targetPath, string baseJson, IReadOnlyCollection<string>? exclusions = null)
    {
        if (!File.Exists(targetPath))
        {
            return TopUpOutcome.Nothing;
        }

        string current;

        try
        {
            current = File.ReadAllText(targetPath);
        }
        catch (Exception ex)
        {
            throw new ConfigurationFileUnreadableException(Path.GetFileName(targetPath), targetPath, ex);
        }

        // A document whose root is not an object, or that fails to parse, is left untouched and
        // reported with a warning instead of being merged into.
        if (Parse(current) is null)
        {
            return new TopUpOutcome(
                [],
                null,
                $"{targetPath} is not an object-rooted JSON document, so no newly shipped defaults were added to it.");
        }

        // Exclusions are removed from the shipped defaults, not from the target file, so excluded
        // keys the node already holds stay in place.
        var topped = ConfigurationTopUp.Apply(Prune(baseJson, exclusions), current);

        // Nothing was added, so the file is not rewritten.
        if (topped.AddedKeys.Count == 0)
        {
            return TopUpOutcome.Nothing;
        }

        try
        {
            ConfigFileWriter.WriteAtomic(targetPath, topped.Json);

            return new TopUpOutcome(topped.AddedKeys, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The keys are added either way - this boot uses the added keys
            // from memory.
            return new TopUpOutcome(
                topped.AddedKeys,
                DeltaOf(topped.Json, topped.AddedKeys),
                $"{targetPath} could not be written ({ex.Message}); the newly shipped keys are being used from memory for this boot only.");
        }
    }

    private static string Prune(string baseJson, IReadOnlyCollection<string>? exclusions)
    {
        if (exclusions is null || exclusions.Count == 0)
        {
            return baseJson;
        }

        var root = Parse(baseJson);

        // Defaults that fail to parse are passed through unchanged, leaving the top-up to deal
        // with them.
        if (root is null)
        {
            return baseJson;
        }

        foreach (var excluded in exclusions)
        {
            // Matching ignores case and only looks at top-level keys; the list is copied first so
            // removing does not change the collection being enumerated.
            foreach (var matching in root
                .Select(property => property.Key)
                .Where(key => string.Equals(key, excluded, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                root.Remove(matching);
            }
        }

        return root.ToJsonString(ConfigurationJson.WriteOptions);
    }

    // Just the keys this top-up added, reconstructed from the merged document by
    // path, for the in-memory-only fallback.
    private static string DeltaOf(string mergedJson, IReadOnlyList<string> addedKeys)
    {
        var merged = Parse(mergedJson)!;
        var delta = new System.Text.Json.Nodes.JsonObject();

        foreach (var key in addedKeys)
        {
            // Added keys are colon-separated paths, for example "a:b:c" gives segments a, b, then
            // c as the leaf.
            var segments = key.Split(':');

            var source = merged;
            var target = delta;

            for (var i = 0; i < segments.Length - 1; i++)
            {
                // If an intermediate step is not an object the walk stops early and the leaf is
                // taken from the deepest object reached.
                if (source[segments[i]] is not System.Text.Json.Nodes.JsonObject sourceChild)
                {
                    break;
                }

                source = sourceChild;
                target = target[segments[i]] as System.Text.Json.Nodes.JsonObject
                    ?? (target[segments[i]] = new System.Text.Json.Nodes.JsonObject()).AsObject();
            }

            // The node is cloned because a JsonNode can belong to only one parent.
            target[segments[^1]] = source[segments[^1]]?.DeepClone();
        }

        return delta.ToJsonString(ConfigurationJson.WriteOptions);
    }

    private static System.Text.Json.Nodes.JsonObject? Parse(string json)
    {
        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as System.Text.Json.Nodes.JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
