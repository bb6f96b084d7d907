using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Configuration;

/// <summary>
/// Brings one shipped configuration template and its on-disk file into agreement, at
/// startup: composes the template when the file is absent, runs the version-driven
/// migration pipeline, then tops up any keys the base template defines that the file does
/// not have.
/// </summary>
internal static class ExplorerConfigBootstrap
{
    private const string SchemasAxis = "schemas";

    private const string VersionAxis = "version";

    /// <summary>
    /// The given record collections together with the schema and version axes, compared
    /// case-insensitively.
    /// </summary>
    public static IReadOnlySet<string> NonDefaultAxesOf(params string[] recordCollections)
    {
        var axes = recordCollections.Append(SchemasAxis).Append(VersionAxis).ToArray();

        return new HashSet<string>(axes, StringComparer.OrdinalIgnoreCase);
    }

    /// <param name="path">The on-disk file to prepare.</param>
    /// <param name="template">The shipped base template and matching overlay for that file.</param>
    /// <param name="runner">
    /// The assembled pipeline's runner, or <c>null</c> when no migration step applies.
    /// </param>
    /// <param name="topUpExclusions">
    /// Top-level keys of the base template that the top-up must not add.
    /// </param>
    /// <param name="disableTopUp">Skips the top-up.</param>
    /// <param name="logger">Where a degraded outcome is reported.</param>
    /// <param name="schemaAxis">
    /// Forwarded to <see cref="ConfigurationComposer.Compose"/> when the file is absent and
    /// is composed from the template.
    /// </param>
    public static ConfigFileBootstrap Prepare(
        string path,
        ConfigTemplate template,
        MigrationRunner? runner = null,
        IReadOnlySet<string>? topUpExclusions = null,
        bool disableTopUp = false,
        ILogger? logger = null,
        SchemaAxis? schemaAxis = null)
    {
        var fileName = Path.GetFileName(path);

        var shipped = ExplorerConfigTemplates.ShippedDocumentVersion(template.FileName);

        string? onDisk;

        try
        {
            onDisk = File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e)
        {
            // A read failure is not degraded like a parse failure: it escapes to the caller, since
            // nothing can be said about a file that cannot be opened.
            throw new ConfigurationFileUnreadableException(fileName, path, e);
        }

        var composed = onDisk is null
            ? ConfigurationComposer.Compose(template.BaseJson, template.OverlayJson, schemaAxis)
            : null;

        // The composed document goes through the same version read, migration and top-up as a file
        // read from disk, so a fresh file is checked the same way.
        var document = onDisk ?? composed!.Json;

        SemVer onDiskVersion;

        try
        {
            onDiskVersion = ReadVersion(document, fileName);
        }
        catch (Exception e)
        {
            // Only the path, file name, warning and shipped version are filled in; with no JSON to
            // persist, UnpersistedJson stays null and the file is not touched.
            return Degraded(
                path,
                fileName,
                null,
                logger,
                $"'{path}' is not a readable JSON object ({e.Message}), so the shipped defaults were " +
                "not applied to it. The file has been left exactly as it is.",
                shippedVersion: shipped);
        }

        // With no runner the document stays at its own version with kind Unchanged, so Moved is false
        // and only composition or a top-up can cause a write.
        var migration = runner is null
            ? new MigratedDocument(document, onDiskVersion, onDiskVersion, DocumentChangeKind.Unchanged)
            : Migrate(document, runner, fileName);

        document = migration.Json;

        // A document at any version other than the shipped one is not topped up from the
        // shipped template.
        var topUpDeferred = migration.VersionAfter != shipped;

        // A deferred or disabled top-up still passes the document through unchanged with no added
        // keys, so the write below always writes topUp.Json.
        var topUp = topUpDeferred || disableTopUp
            ? new ToppedUpConfiguration(document, [])
            : ConfigurationTopUp.Apply(
                TopUpBase(template.BaseJson, topUpExclusions, template.FileName),
                document);

        // Nothing changed, nothing was added: leave the file exactly as it is.
        if (composed is null && !migration.Moved && topUp.AddedKeys.Count == 0)
        {
            return new ConfigFileBootstrap(
                path, fileName, false, false, [],
                onDiskVersion, migration.VersionAfter, shipped,
                topUpDeferred, null, null, migration.Kind);
        }

        try
        {
            // Creating the directory first lets a fresh file be written into a folder that does
            // not yet exist; an existing directory is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A migration keeps a backup of the file it replaces; a pure top-up or a fresh
            // file is written atomically.
            if (migration.Moved)
            {
                // The backup is labelled with the version read from disk, not the migrated
                // version, so it names the layout it holds.
                ConfigFileWriter.WriteWithBackup(path, topUp.Json, onDiskVersion);
            }
            else
            {
                ConfigFileWriter.WriteAtomic(path, topUp.Json);
            }

            return new ConfigFileBootstrap(
                path, fileName, composed is not null, composed?.OverlayApplied ?? false,
                topUp.AddedKeys, onDiskVersion, migration.VersionAfter, shipped,
                topUpDeferred, null, null, migration.Kind);
        }
        catch (Exception e)
        {
            // Passing composed along keeps Composed true on a fresh file that could not be
            // written, so callers can tell it apart from a failed migration.
            return Degraded(
                path, fileName, topUp.Json, logger,
                $"'{path}' could not be written ({e.Message}), so this boot is running on an in-memory " +
                "copy: the shipped defaults are applied in memory and will be re-applied on every start, " +
                "and edits to the file are not picked up.",
                composed, topUp.AddedKeys, onDiskVersion, migration.VersionAfter, shipped,
                topUpDeferred, migration.Kind);
        }
    }

    private static ConfigFileBootstrap Degraded(
        string path,
        string fileName,
        string? unpersistedJson,
        ILogger? logger,
        string warning,
        ComposedConfiguration? composed = null,
        IReadOnlyList<string>? toppedUpKeys = null,
        SemVer versionOnDisk = default,
        SemVer versionAfterMigration = default,
        SemVer shippedVersion = default,
        bool topUpDeferred = false,
        DocumentChangeKind migrationKind = DocumentChangeKind.Unchanged)
    {
        if (logger is not null)
        {
            logger.LogWarning("Explorer configuration: {Warning}", warning);
        }

        return new ConfigFileBootstrap(
            path, fileName, composed is not null, composed?.OverlayApplied ?? false,
            toppedUpKeys ?? [], versionOnDisk, versionAfterMigration, shippedVersion,
            topUpDeferred, unpersistedJson, warning, migrationKind);
    }

    /// <summary>
    /// Applies every registered step, then renders the edited document back through the
    /// original document's own text (see <see cref="DocumentMigrator.Render"/>).
    /// </summary>
    private static MigratedDocument Migrate(string text, MigrationRunner runner, string fileName)
    {
        var document = Parse(text, fileName);

        // The runner edits a clone, so Render can compare the untouched original with the proposed
        // tree against the original text.
        var edited = (JsonObject)document.DeepClone();

        var proposed = runner.Run(edited, InMemoryMigrationContext.Empty);

        return DocumentMigrator.Render(text, document, proposed);
    }

    /// <summary>
    /// The base template without the excluded top-level keys, or the template whole when
    /// nothing is excluded.
    /// </summary>
    private static string TopUpBase(
        string baseJson,
        IReadOnlySet<string>? excludedRootKeys,
        string fileName)
    {
        if (excludedRootKeys is null || excludedRootKeys.Count == 0)
        {
            return baseJson;
        }

        var parsed = Parse(baseJson, $"the shipped base template for '{fileName}'");

        // The keys are copied to a list first, because removing a property while enumerating the
        // object would invalidate the enumeration.
        foreach (var property in parsed.Select(property => property.Key).ToList())
        {
            if (excludedRootKeys.Contains(property))
            {
                parsed.Remove(property);
            }
        }

        // Excluded keys are matched with the set's own comparer, so a set from NonDefaultAxesOf
        // drops them whatever their case.
        return parsed.ToJsonString(ConfigurationJson.WriteOptions);
    }

    /// <summary>
    /// The top-level <c>version</c> of the document. Throws when the document is not an
    /// object-rooted JSON document.
    /// </summary>
    private static SemVer ReadVersion(string json, string fileName)
    {
        return VersionHeader.ReadDocumentVersion(Parse(json, fileName));
    }

    private static JsonObject Parse(string json, string fileName)
    {
        // A valid JSON array or scalar parses without error but fails this check, so it is
        // reported the same way as unreadable text.
        if (JsonNode.Parse(json, documentOptions: ConfigurationJson.ReadOptions) is not JsonObject document)
        {
            throw new InvalidOperationException(
                $"'{fileName}' is not an object-rooted JSON document, so it carries neither a version header " +
                "nor keys to top up. Every Explorer configuration file is object-rooted.");
        }

        return document;
    }
}
