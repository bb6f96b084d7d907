/*
 * Readies a configuration file from embedded templates. If the file is absent, Prepare composes
 * the base template with the environment overlay and writes the result. It then optionally
 * migrates the document and runs ConfigurationTopUp against the base template, writing back only
 * when a migration result or added keys exist. When any write fails, the computed JSON is carried
 * in InMemoryJson with a warning, and AddFromMemory feeds it to the configuration builder so this
 * process still sees it. StaleEnvironmentOverlays lists environment-specific files found on disk.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Bridge.Configuration;

/// <summary>
/// InMemoryJson is non-null only when a write failed. OnDiskIsSuperseded is set only on the top-up
/// write failure path, when migration reshaped the document and a file already exists at Path.
/// </summary>
public sealed record PreparedConfigFile(
    string Path,
    string? InMemoryJson,
    bool Composed,
    bool OverlayApplied,
    IReadOnlyList<string> ToppedUpKeys,
    IReadOnlyList<string> Warnings,
    (SemVer From, SemVer To)? Migrated,
    bool OnDiskIsSuperseded = false);

public sealed record MigratedBridgeDocument(JsonObject Document, SemVer From, SemVer To);

public static class BridgeConfigurationBootstrap
{
    /// <summary>
    /// Throws InvalidOperationException when no embedded base template exists. Throws
    /// ConfigurationFileUnreadableException when an existing file cannot be read. Other failures
    /// are reported through Warnings.
    /// </summary>
    public static PreparedConfigFile Prepare(
        string directory,
        string stem,
        string environmentName,
        Func<string, string?> readEmbeddedResource,
        Func<JsonObject, MigratedBridgeDocument?>? migrate = null,
        IReadOnlyCollection<string>? topUpExclusions = null,
        bool disableTopUp = false,
        SchemaAxis? schemaAxis = null)
    {
        ArgumentNullException.ThrowIfNull(readEmbeddedResource);

        var baseName = $"{stem}.config";
        var basePath = Path.Combine(directory, baseName);
        // The base template is required even when the file exists, because it is also the surface
        // that top-up compares against.
        var baseJson = readEmbeddedResource(baseName)
            ?? throw new InvalidOperationException($"no embedded base template is available for '{baseName}', so it cannot be composed.");

        var composed = false;
        var overlayApplied = false;
        string json;
        // An existing file wins outright, so composition and the environment overlay are skipped
        // and Composed and OverlayApplied stay false.
        if (File.Exists(basePath))
        {
            try
            {
                json = File.ReadAllText(basePath);
            }
            catch (Exception ex)
            {
                throw new ConfigurationFileUnreadableException(baseName, basePath, ex);
            }
        }
        else
        {
            composed = true;
            var composition = ConfigurationComposer.Compose(
                baseJson,
                readEmbeddedResource($"{stem}.{environmentName}.config"),
                schemaAxis);
            overlayApplied = composition.OverlayApplied;
            json = composition.Json;

            // If persisting the composed document fails, Prepare returns at once. Migration and
            // top-up are skipped, so the in-memory JSON is the composition alone.
            if (!TryWrite(basePath, directory, json, backupFromVersion: null, out var composeFailure))
                return new PreparedConfigFile(
                    basePath,
                    json,
                    composed,
                    overlayApplied,
                    Array.Empty<string>(),
                    new[] { Degraded(baseName, composeFailure!) },
                    Migrated: null);
        }
        (SemVer From, SemVer To)? migrated = null;
        var migratedDiffers = false;
        // Malformed JSON throws from JsonNode.Parse here, unlike IsObjectRooted, which catches it.
        // A non-object root simply skips migration.
        if (migrate is not null && JsonNode.Parse(json, documentOptions: ConfigurationJson.ReadOptions) is JsonObject source)
        {
            // The clone is taken before migrate runs, since migrate receives source itself. Render
            // is then given the original text, the untouched tree and the migrated document.
            var preMigration = (JsonObject)source.DeepClone();
            var result = migrate(source);
            if (result is not null)
            {
                migrated = (result.From, result.To);
                var rendered = DocumentMigrator.Render(json, preMigration, result.Document);
                json = rendered.Json;
                migratedDiffers = rendered.Kind == DocumentChangeKind.Reshaped;
            }
        }

        // Top-up runs only on an object root when it is not disabled. Otherwise the JSON passes
        // through with no added keys.
        var topUp = IsObjectRooted(json)
            && !disableTopUp
            ? ConfigurationTopUp.Apply(TopUpSurfaceOf(baseJson, topUpExclusions), json)
            : new ToppedUpConfiguration(json, Array.Empty<string>());

        // Any non-null migration result forces a write, even if rendering left the text unchanged.
        // Without one, and with no added keys, the file on disk is left untouched.
        if (migrated is null && topUp.AddedKeys.Count == 0)
            return new PreparedConfigFile(basePath, InMemoryJson: null, composed, overlayApplied, Array.Empty<string>(), Array.Empty<string>(), Migrated: null);

        // A migrated document is written with a backup tagged by its source version. Otherwise the
        // write is a plain atomic write.
        if (!TryWrite(basePath, directory, topUp.Json, migrated?.From, out var topUpFailure))
            return new PreparedConfigFile(
                basePath,
                topUp.Json,
                composed,
                overlayApplied,
                topUp.AddedKeys,
                new[] { Degraded(baseName, topUpFailure!) },
                migrated,
                migratedDiffers && File.Exists(basePath));

        return new PreparedConfigFile(basePath, InMemoryJson: null, composed, overlayApplied, topUp.AddedKeys, Array.Empty<string>(), migrated);
    }

    /// <summary>
    /// Does nothing when the file on disk is current. Otherwise it parses the JSON through a JSON
    /// configuration provider and appends its flattened key/value pairs as an in-memory source, so
    /// the position in the builder decides precedence.
    /// </summary>
    public static void AddFromMemory(IConfigurationBuilder configuration, PreparedConfigFile prepared)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(prepared);

        if (prepared.InMemoryJson is null)
            return;

        var document = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(prepared.InMemoryJson)))
            .Build();
        configuration.AddInMemoryCollection(document.AsEnumerable());
    }

    public static IReadOnlyList<string> StaleEnvironmentOverlays(string directory, string stem)
    {
        if (!Directory.Exists(directory))
            return Array.Empty<string>();

        // With stem "app", a file such as "app.Production.config" matches. Ordinal sorting keeps
        // the output order stable across platforms.
        return Directory.EnumerateFiles(directory, $"{stem}.*.config")
            .Select(Path.GetFileName)
            .OfType<string>()
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Removes only top-level keys that equal an exclusion, ignoring case, so those sections are
    /// never topped up. Nested keys stay, and a non-object base is returned unchanged.
    /// </summary>
    private static string TopUpSurfaceOf(string baseJson, IReadOnlyCollection<string>? exclusions)
    {
        if (exclusions is null || exclusions.Count == 0)
            return baseJson;
        if (JsonNode.Parse(baseJson, documentOptions: ConfigurationJson.ReadOptions) is not JsonObject root)
            return baseJson;
        foreach (var excluded in exclusions)
        {
            foreach (var key in root.Select(static property => property.Key)
                         .Where(key => string.Equals(key, excluded, StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                root.Remove(key);
            }
        }

        return root.ToJsonString(ConfigurationJson.WriteOptions);
    }

    private static bool IsObjectRooted(string json)
    {
        try
        {
            return JsonNode.Parse(json, documentOptions: ConfigurationJson.ReadOptions) is JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the directory first. Only IO, access and not-supported exceptions become a failure
    /// message; any other exception propagates to the caller of Prepare.
    /// </summary>
    private static bool TryWrite(string path, string directory, string content, SemVer? backupFromVersion, out string? failure)
    {
        try
        {
            Directory.CreateDirectory(directory);
            if (backupFromVersion is { } fromVersion)
                ConfigFileWriter.WriteWithBackup(path, content, fromVersion);
            else
                ConfigFileWriter.WriteAtomic(path, content);
            failure = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            failure = ex.Message;
            return false;
        }
    }

    private static string Degraded(string fileName, string reason)
        => $"'{fileName}' could not be written ({reason}); running from the document computed in memory. "
           + "Configuration is correct for this process but was not persisted.";
}
