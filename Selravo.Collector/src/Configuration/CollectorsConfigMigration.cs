using System.IO;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Collector.Configuration;

/// <summary>
/// Collector migration registration: the steps and downstream passes that bring collectors.config and
/// its companion historians.config up to the current release.
/// </summary>
internal static class CollectorsConfigMigration
{
    public const string CollectorsConfigFileName = "collectors.config";

    /// <summary>Historians companion file name - the remap context carries its id map under this key.</summary>
    public const string HistoriansConfigFileName = "historians.config";

    /// <summary>Every release's structural rebuild in ascending order.</summary>
    public static IReadOnlyList<IDocumentMigration> Steps() => [new CollectorsStep()];

    /// <summary>
    /// The historians steps - driven by <see cref="RunLinkedPair"/> ahead of the collector steps so the
    /// historian id remaps are recorded before the collectors step resolves its links.
    /// </summary>
    public static IReadOnlyList<IDocumentMigration> HistoriansSteps() => [new HistoriansStep()];

    /// <summary>The per-type schema chains for the plugin records - none are registered.</summary>
    public static IReadOnlyList<IPluginSchemaMigrations> SchemaChains() => [];

    /// <summary>
    /// The passes that run after the steps for each file: collectors.config's records migrate their
    /// <c>config</c> payload through the plugin schema chains; historians.config folds legacy auth blocks
    /// on its records; any other file has none.
    /// </summary>
    /// <param name="chains">The plugin schema chains the record pass migrates payloads through.</param>
    internal static Func<string, IReadOnlyList<IMigrationPass>> DownstreamPassesFor(IReadOnlyList<IPluginSchemaMigrations> chains) =>
        configFile =>
            string.Equals(configFile, CollectorsConfigFileName, StringComparison.OrdinalIgnoreCase)
                ? [
                    // Migrates each record's nested payload through its owning plugin's schema chain.
                    new PluginSchemaPass(
                        CollectorsConfigFileName,
                        CollectorsConfigSchemas.RecordsProperty,
                        chains,
                        CollectorsConfigSchemas.TypeProperty,
                        CollectorsConfigSchemas.PayloadProperty)
                ]
            : string.Equals(configFile, HistoriansConfigFileName, StringComparison.OrdinalIgnoreCase)
                ? [
                    // Folds the legacy auth blocks carried on each historian record.
                    new LegacyAuthModePass(
                        HistoriansConfigFileName,
                        LegacyAuthModePass.RecordAuthBlocks("historians"), false)
                ]
            : [];

    /// <summary>The downstream passes for one file over the registered schema chains.</summary>
    internal static IReadOnlyList<IMigrationPass> DownstreamPasses(string configFile) =>
        DownstreamPassesFor(SchemaChains())(configFile);

    /// <summary>
    /// Migrates collectors.config in place and returns the versions it moved between, or null when it
    /// was already current.
    /// </summary>
    public static (SemVer VersionBefore, SemVer VersionAfter)? Run(string collectorsFilePath) =>
        Run(collectorsFilePath, Steps());

    /// <summary>The single-file run over an explicit step list - under
    /// <see cref="InMemoryMigrationContext.Empty"/>; <see cref="RunLinkedPair"/> runs the linked file
    /// pair under one shared context.</summary>
    public static (SemVer VersionBefore, SemVer VersionAfter)? Run(string collectorsFilePath, IReadOnlyList<IDocumentMigration> steps) =>
        Run(collectorsFilePath, CollectorsConfigFileName, steps, InMemoryMigrationContext.Empty).Moved;

    /// <summary>
    /// Under one shared context, runs <em>both</em> linked files' migrations - historians then collectors,
    /// so the historians step records any id remap and the collectors step consumes it - then writes each
    /// moved file and reports how each stands.
    /// </summary>
    /// <param name="configPath">The shared configuration directory holding both files.</param>
    /// <param name="hostClientId">This instance's surrogate <c>ClientId</c> when already known.</param>
    public static LinkedPairOutcome RunLinkedPair(string configPath, string? hostClientId = null)
    {
        // Both paths are built unconditionally so each Persist call has a target even when that
        // file is absent; an absent file leaves its attempt null and Persist skips it.
        var historiansPath = Path.Combine(configPath, HistoriansConfigFileName);
        var collectorsFilePath = Path.Combine(configPath, CollectorsConfigFileName);
        // One context serves both files, so remaps the historians pass records are visible to the
        // collectors pass; the single-file Run uses the empty context and so never resolves links.
        var ctx = new InMemoryMigrationContext(new Dictionary<string, string>(), new Dictionary<string, string>()) { HostClientId = hostClientId };

        MigrationAttempt? historians = null;
        if (File.Exists(historiansPath))
        {
            // Nothing is written yet, so that a collectors failure cannot leave historians.config
            // migrated alone.
            historians = Run(historiansPath, HistoriansConfigFileName, HistoriansSteps(), ctx, write: false);
            // Remaps are recorded from the migrated historians document, so collector links
            // resolve to the historians' new ids rather than their legacy names.
            RecordHistorianReminings(historians.Value.Document, ctx);
        }

        MigrationAttempt? collectors = null;
        if (File.Exists(collectorsFilePath))
        {
            // Must run after the historian remaps are recorded; reversing the order leaves every
            // link holding the bare historian name.
            collectors = Run(collectorsFilePath, CollectorsConfigFileName, Steps(), ctx, write: false);
        }

        // Historians is written first; if it fails, the exception carries the collectors migrated
        // JSON so a handler can write both files together.
        Persist(historiansPath, historians, collectors, linkedFileName: CollectorsConfigFileName);
        // If this write fails after historians.config was written, the exception still carries the
        // historians JSON so a handler holds both migrated forms.
        Persist(collectorsFilePath, collectors, historians, linkedFileName: HistoriansConfigFileName);

        return new(
            Historians: historians?.Moved,
            Collectors: collectors?.Moved);
    }

    /// <summary>
    /// Records each historian's name → id in the context so the collectors step resolves its historian
    /// links to the same ids.
    /// </summary>
    private static void RecordHistorianReminings(JsonObject historians, IMigrationContext ctx)
    {
        // A missing or non-object historians container records no remaps, and collector links then
        // keep the historian names.
        if (historians["historians"] is not JsonObject records)
        {
            return;
        }

        // The property key is taken as the historian id.
        foreach (var (historianId, entry) in records)
        {
            var name = entry?["name"]?.GetValue<string>();
            // Null and empty names are skipped, so such historians can never be linked by name.
            if (name is { Length: > 0 })
            {
                ctx.RecordRemap(HistoriansConfigFileName, name, historianId);
            }
        }
    }

    /// <summary>Writes one file's migrated form with a backup when it moved; a failed write surfaces as
    /// <see cref="MigrationNotPersistedException"/> carrying the linked file's migrated form.</summary>
    private static void Persist(string filePath, MigrationAttempt? attempt, MigrationAttempt? linked, string? linkedFileName = null)
    {
        // Only a version bump is written; a file already current, or absent, is left untouched.
        if (attempt is not { Moved: { } moved })
        {
            return;
        }

        try
        {
            // The pre-migration version is passed along with the file, so the backup is tied to
            // the release it was taken from.
            ConfigFileWriter.WriteWithBackup(filePath, attempt.Value.Json, moved.VersionBefore);
        }
        catch (IOException ex)
        {
            // IOException and UnauthorizedAccessException are the write failures caught here; any
            // other exception propagates unwrapped, without the in-memory JSON.
            throw new MigrationNotPersistedException(
                filePath,
                moved.VersionBefore,
                moved.VersionAfter,
                attempt.Value.Json,
                ex,
                linked?.Json,
                linkedFileName);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new MigrationNotPersistedException(
                filePath,
                moved.VersionBefore,
                moved.VersionAfter,
                attempt.Value.Json,
                ex,
                linked?.Json,
                linkedFileName);
        }
    }

    /// <summary>One file's read → walk → render pass under an explicit step list, written back only when
    /// <paramref name="write"/> is set. <c>Moved</c> is set only on a version bump.</summary>
    private static MigrationAttempt Run(string filePath, string fileName, IReadOnlyList<IDocumentMigration> steps, IMigrationContext ctx, bool write = true)
    {
        var original = File.ReadAllText(filePath);
        // A document that is not a JSON object is treated as empty.
        var root = JsonNode.Parse(original, documentOptions: ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();

        // Throws when the built set has no runner for this file name, so a file name with no
        // registration fails rather than passing through unmigrated.
        var runner = MigrationRunnerSet.Build(steps, DownstreamPasses).For(fileName)
                     ?? throw new InvalidOperationException($"No {fileName} migration runner was built.");

        // Snapshot taken before the walk for the render's comparison.
        var before = root.DeepClone().AsObject();
        var document = runner.Run(root, ctx);

        // Rendering is given the original text as well as both trees, so the written output is
        // derived from the file as it was read.
        var rendered = DocumentMigrator.Render(original, before, document);
        (SemVer VersionBefore, SemVer VersionAfter)? moved = rendered.Moved ? (rendered.VersionBefore, rendered.VersionAfter) : null;
        var attempt = new MigrationAttempt(document, rendered.Json, moved);

        if (write)
        {
            // No linked JSON is passed, so a failure here gives a single-file exception.
            Persist(filePath, attempt, linked: null);
        }

        return attempt;
    }
}

/// <summary>One file's migrated document, its rendered JSON and the versions it moved between
/// (<c>Moved</c> null when already current).</summary>
internal readonly record struct MigrationAttempt(JsonObject Document, string Json, (SemVer VersionBefore, SemVer VersionAfter)? Moved);

/// <summary>
/// <see cref="CollectorsConfigMigration.RunLinkedPair"/>'s per-file outcomes: each file's versions moved
/// between, or null when already current or absent.
/// </summary>
internal readonly record struct LinkedPairOutcome((SemVer VersionBefore, SemVer VersionAfter)? Historians, (SemVer VersionBefore, SemVer VersionAfter)? Collectors);

/// <summary>
/// A migration computed in memory that could not be written. Carries the failing file, the versions and
/// both files' migrated forms so a handler can complete the write.
/// </summary>
internal sealed class MigrationNotPersistedException : Exception
{
    public MigrationNotPersistedException(string filePath, SemVer from, SemVer to, string migratedJson, Exception inner, string? linkedMigratedJson = null, string? linkedFileName = null)
        : base($"{Path.GetFileName(filePath)} was migrated from v{from} to v{to} in memory but could not be written "
               + $"to {filePath}: {inner.Message}", inner)
    {
        FileName = Path.GetFileName(filePath);
        From = from;
        To = to;
        MigratedJson = migratedJson;
        LinkedMigratedJson = linkedMigratedJson;
        // A linked file name is kept only alongside its JSON, so a handler never sees a neighbor
        // name with no migrated form to write.
        LinkedFileName = linkedMigratedJson is null ? null : linkedFileName;
    }

    public string FileName { get; }

    /// <summary>The neighbor's file name, when its migrated form was also held in memory.</summary>
    public string? LinkedFileName { get; }

    public SemVer From { get; }

    public SemVer To { get; }

    public string MigratedJson { get; }

    /// <summary>The other linked file's migrated form, held in memory (null: a single-file exception).</summary>
    public string? LinkedMigratedJson { get; }
}
