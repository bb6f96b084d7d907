using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Connect.Configuration;

/// <summary>
/// Builds the configuration files a Connector reads from disk - the settings file and each of its
/// Atlases - so an operator starts with every shipped default written out and only the lines they
/// change edited, and so a file from the release before keeps working after an upgrade.
/// </summary>
internal static class ConnectorConfigBootstrap
{
    /// <summary>
    /// The axes a migration's records names in a Connector file: the records arrays named by the
    /// migration plus the version header and schema declarations.
    /// </summary>
    public static IReadOnlySet<string> NonDefaultAxesOf(string recordsProperty) =>
        new HashSet<string>(new[] { recordsProperty, SchemasAxis, VersionAxis }, StringComparer.OrdinalIgnoreCase);

    private const string SchemasAxis = "schemas";
    private const string VersionAxis = "version";

    /// <summary>
    /// Brings a configuration file to the shape this build expects: when no file exists the shipped
    /// templates are composed, a declared migration remaps the file's legacy shape, and the shipped
    /// defaults the file predates fill in its blanks, so one start materialises a complete, current
    /// file. When the file cannot be written, the result carries the in-memory copy and a warning.
    /// </summary>
    /// <param name="path">The target configuration file.</param>
    /// <param name="template">The settings file's shipped template halves.</param>
    /// <param name="runner">The Connector's registered migration runner.</param>
    /// <param name="topUpExclusions">Records arrays this file matches against its own contents
    /// rather than topping up absent entries.</param>
    /// <param name="disableTopUp">When set, the migration runs but no shipped defaults are added.</param>
    /// <param name="logger">Where the degraded warnings land when the file cannot be written.</param>
    /// <param name="schemaAxis">The schema axis passed to the composition of the shipped templates.</param>
    public static ConfigFileBootstrap Prepare(
        string path,
        ConfigTemplate template,
        MigrationRunner? runner = null,
        IReadOnlySet<string>? topUpExclusions = null,
        bool disableTopUp = false,
        ILogger? logger = null,
        SchemaAxis? schemaAxis = null)
    {
        // Used only to name the file in exception messages and the degraded warning, so the full
        // path stays out of messages that only need the name.
        var fileName = Path.GetFileName(path);

        string? existing;
        try
        {
            // A missing file reads as null, which is what selects composing the shipped templates
            // below; any read failure is rethrown with the file named rather than treated as
            // absent.
            existing = File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex)
        {
            throw new ConfigurationFileUnreadableException(fileName, path, ex);
        }

        // The shipped templates are composed only when nothing is on disk.
        var composed = existing is null
            ? ConfigurationComposer.Compose(template.BaseJson, template.OverlayJson, schemaAxis)
            : null;
        // The null-forgiving operator holds because composed is non-null exactly when nothing was
        // read from disk.
        var source = existing ?? composed!.Json;

        // A file whose root is not a JSON object fails here, before any migration or top-up runs.
        var document = Parse(source, fileName);
        // The migration runner receives the live document, so the untouched shape is cloned first
        // for the renderer to compare against.
        var legacyDocument = (JsonObject)document.DeepClone();

        var migrated = runner is null
            ? document
            : runner.Run(
                document,
                new InMemoryMigrationContext(
                    new Dictionary<string, string>(),
                    new Dictionary<string, string>()));
        // The renderer takes the original text as well as both trees, and its Moved flag is what
        // later decides whether the old file is backed up.
        var migratedDocument = DocumentMigrator.Render(source, legacyDocument, migrated);
        var migratedFrom = migratedDocument.VersionBefore;
        var migratedTo = migratedDocument.VersionAfter;

        // Remaps run before the top-up so an operator's value already sits under its new key when
        // the file is compared against the shipped defaults.
        var toppedUp = disableTopUp
            ? new ToppedUpConfiguration(migratedDocument.Json, Array.Empty<string>())
            : ConfigurationTopUp.Apply(TopUpBase(template.BaseJson, topUpExclusions), migratedDocument.Json);

        var moved = migratedDocument.Moved;
        // A file that is neither remapped nor missing any default produces no write, so an
        // unchanged file is not rewritten on every start.
        var wroteData = moved || toppedUp.AddedKeys.Count > 0;

        // Only an existing file can skip the write; a freshly composed file is always written even
        // when the top-up added nothing.
        if (composed is null && !wroteData)
        {
            // Nothing was written, so the result reports neither composition nor added keys, only
            // the version pair and migration kind.
            return new ConfigFileBootstrap(path, fileName, false, false, Array.Empty<string>(),
                migratedFrom, migratedTo, null, null, MigrationKind: migratedDocument.Kind);
        }

        try
        {
            // Creating the directory first lets a first start write into a config folder that does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            if (moved)
            {
                // A remapped file is backed up under the version it migrated from, so the
                // pre-upgrade shape can still be recovered after the rewrite.
                ConfigFileWriter.WriteWithBackup(path, toppedUp.Json, migratedFrom);
            }
            else
            {
                ConfigFileWriter.WriteAtomic(path, toppedUp.Json);
            }

            return new ConfigFileBootstrap(path, fileName, composed is not null,
                composed?.OverlayApplied ?? false, toppedUp.AddedKeys, migratedFrom, migratedTo, null, null,
                MigrationKind: migratedDocument.Kind);
        }
        catch (Exception ex)
        {
            // A write failure does not stop startup: the topped-up JSON is carried in memory, and
            // because nothing persists, the same migration and top-up repeat on every start.
            return Degraded(
                path,
                fileName,
                toppedUp.Json,
                logger,
                $"'{path}' could not be written ({ex.Message}), so this boot is running on an in-memory " +
                "copy: the migration and the shipped defaults are applied in memory and will be re-applied on " +
                "every start, and edits to the file are not picked up.",
                composed,
                toppedUp.AddedKeys,
                migratedFrom,
                migratedTo,
                migratedDocument.Kind);
        }
    }

    private static ConfigFileBootstrap Degraded(
        string path,
        string fileName,
        string unpersistedJson,
        ILogger? logger,
        string warning,
        ComposedConfiguration? composed = null,
        IReadOnlyList<string>? toppedUpKeys = null,
        SemVer versionBefore = default,
        SemVer versionAfter = default,
        DocumentChangeKind migrationKind = default)
    {
        if (logger is not null)
        {
            // Without a logger the warning is still returned in the result, so the caller can
            // surface it.
            logger.LogWarning("Connector configuration: {Warning}", warning);
        }

        // Everything below was applied to this run only, so the resolved configuration still
        // carries it.
        return new ConfigFileBootstrap(path, fileName, composed is not null,
            composed?.OverlayApplied ?? false, toppedUpKeys ?? Array.Empty<string>(),
            versionBefore, versionAfter, unpersistedJson, warning, migrationKind);
    }

    /// <summary>
    /// The shipped base with the excluded root records arrays removed, so the top-up does not add
    /// them back.
    /// </summary>
    private static string TopUpBase(string baseJson, IReadOnlySet<string>? excludedRootKeys)
    {
        // With no exclusions the base text passes through unparsed and unreformatted.
        if (excludedRootKeys is null || excludedRootKeys.Count == 0)
        {
            return baseJson;
        }

        var document = Parse(baseJson, "the shipped base template");
        // The keys are copied into a list first because removing from a JsonObject while
        // enumerating it would invalidate the enumeration.
        foreach (var property in document.Select(p => p.Key).ToList())
        {
            // The set's comparer applies here, so the set from NonDefaultAxesOf matches root keys
            // regardless of case.
            if (excludedRootKeys.Contains(property))
            {
                document.Remove(property);
            }
        }

        return document.ToJsonString(ConfigurationJson.WriteOptions);
    }

    private static JsonObject Parse(string json, string fileName) =>
        JsonNode.Parse(json, new JsonNodeOptions(), ConfigurationJson.ReadOptions) as JsonObject
        ?? throw new InvalidOperationException(
            $"'{fileName}' is not an object-rooted JSON document, so it carries neither a version header nor keys to top up. Every Connector configuration file is object-rooted.");
}

/// <summary>
/// Where Connect's configuration templates live: embedded in the assembly so the shipped contract
/// cannot drift from the binary, which is what makes the defaults available to a first boot.
/// Each file ships as a base and, optionally, an overlay per environment.
/// </summary>
internal static class ConnectorConfigTemplates
{
    public const string Settings = "settings.config";
    public const string Connectors = "Config/connector.config";
    public const string Atlases = "Config/atlas.config";

    /// <summary>
    /// The embedded resources' root namespace.
    /// </summary>
    private const string ResourcePrefix = "Selravo.Connect";

    private static readonly System.Reflection.Assembly Host = typeof(ConnectorConfigTemplates).Assembly;

    /// <summary>
    /// The shipped base half of a configuration file's values, identified by its path relative to
    /// the Connect project root with forward slashes.
    /// </summary>
    public static string ReadBase(string relativeName) =>
        Read(ResourceName(relativeName))
        ?? throw new InvalidOperationException(
            $"the shipped configuration template '{relativeName}' is not embedded in {Host.GetName().Name}. " +
            "Add an <EmbeddedResource Include=\"...\"/> item for it.");

    /// <summary>
    /// The shipped overlay half for the named environment, or null when no overlay ships for it.
    /// </summary>
    public static string? ReadOverlay(string relativeName, string environmentName) =>
        Read(ResourceName(OverlayRelativeName(relativeName, environmentName)));

    /// <summary>
    /// Both halves of a file's shipped values as the one pair
    /// <see cref="Selravo.Core.Configuration.ConfigurationComposer"/> takes.
    /// </summary>
    public static ConfigTemplate For(string relativeName, string environmentName) =>
        new(relativeName, ReadBase(relativeName), ReadOverlay(relativeName, environmentName));

    /// <summary>
    /// The release Connect's configuration templates and schemas carry today.
    /// </summary>
    public static SemVer ShippedDocumentVersion(string relativeName) => ReleaseVersion.Current;

    private static string OverlayRelativeName(string relativeName, string environmentName)
    {
        var extension = Path.GetExtension(relativeName);
        // Inserts the environment before the extension, e.g. "Config/atlas.config" with
        // "Production" becomes "Config/atlas.Production.config".
        return relativeName[..^extension.Length] + "." + environmentName + extension;
    }

    /// <summary>
    /// Both slash kinds map to dots to match manifest resource naming, e.g. "Config/atlas.config"
    /// becomes "Selravo.Connect.Config.atlas.config".
    /// </summary>
    private static string ResourceName(string relativeName) =>
        ResourcePrefix + "." + relativeName.Replace('/', '.').Replace('\\', '.');

    private static string? Read(string resourceName)
    {
        // A null stream means no resource by that name, which ReadOverlay passes on as "no overlay
        // ships" and ReadBase turns into an error.
        using var stream = Host.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// One configuration file's shipped template: the base half and the overlay half for the active
/// environment.
/// </summary>
/// <param name="RelativeName">The path relative to the Connect project root with forward slashes,
/// which is how the embedded resource is named.</param>
/// <param name="BaseJson">The shipped base file.</param>
/// <param name="OverlayJson">The overlay for the active side, or null when none ships for it.</param>
internal sealed record ConfigTemplate(string RelativeName, string BaseJson, string? OverlayJson)
{
    /// <summary>The file alone, without its directory.</summary>
    public string FileName => Path.GetFileName(RelativeName);
}
