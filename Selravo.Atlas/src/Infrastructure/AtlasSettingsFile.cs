using System.Reflection;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Atlas.Infrastructure;

/// <summary>
/// Outcome of <see cref="AtlasSettingsFile.Ensure(string,string,string)"/>: where the file lives,
/// whether it was composed or migrated, and whether the result reached disk.
/// </summary>
public sealed record AtlasSettingsFileResult(
    string Path,
    bool Composed,
    bool OverlayApplied,
    SemVer VersionBefore,
    SemVer VersionAfter,
    string? UnpersistedJson,
    string? Warning,
    DocumentChangeKind MigrationKind = DocumentChangeKind.HeaderOnly)
{
    /// <summary>Whether the file's own <c>version</c> stamp was advanced on this boot.</summary>
    public bool Migrated => VersionAfter > VersionBefore;

    /// <summary>Whether the file on disk leaves this boot already up to date.</summary>
    /// <remarks>False exactly when the write that would have persisted the file failed.</remarks>
    public bool Persisted => UnpersistedJson is null;

    /// <summary>Whether a migration replaced the existing document but could not be written to disk.</summary>
    public bool Superseded =>
        !Composed && MigrationKind == DocumentChangeKind.Reshaped && UnpersistedJson is not null;
}

/// <summary>
/// Ensures <c>settings.config</c> exists in the settings directory before the host reads it, so
/// every knob in the file is visible and editable on a first boot instead of being a compiled
/// default with nothing on disk to change.
/// </summary>
public static class AtlasSettingsFile
{
    public const string FileName = "settings.config";

    /// <summary>Loaded once — the resource lookup is per-process, not per-boot.</summary>
    private static readonly Assembly Host = typeof(AtlasSettingsFile).Assembly;

    /// <summary>Ensures the file using the templates embedded in this assembly.</summary>
    public static AtlasSettingsFileResult EnsureFromEmbeddedTemplates(
        string settingsDirectory, string environmentName) =>
        Ensure(settingsDirectory, ReadEmbeddedBaseTemplate(), ReadEmbeddedOverlayTemplate(environmentName));

    /// <summary>
    /// Composes <paramref name="baseTemplate"/> deep-merged with <paramref name="environmentOverlay"/>
    /// and writes the result to <c>settings.config</c> when <paramref name="settingsDirectory"/>
    /// holds no such file; otherwise migrates the existing file forward and, when it moved, writes it
    /// back with a backup of the previous version.
    /// </summary>
    public static AtlasSettingsFileResult Ensure(
        string settingsDirectory,
        string baseTemplate,
        string? environmentOverlay)
    {
        // Null, empty and whitespace all throw here, before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        ArgumentNullException.ThrowIfNull(baseTemplate);

        var path = Path.Combine(settingsDirectory, FileName);

        string? existing;
        try
        {
            // Null means no file, which is the compose branch. An empty existing file is not null
            // and goes to migration.
            existing = File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex)
        {
            // `IOException` covers only directories and missing paths; access denied — the
            // likeliest reason this read fails on a real install — is `UnauthorizedAccessException`.
            throw new ConfigurationFileUnreadableException(FileName, path, ex);
        }

        // On first boot there is nothing to migrate, so both version fields are stamped as current
        // and no backup is taken.
        if (existing is null)
        {
            var composed = ConfigurationComposer.Compose(baseTemplate, environmentOverlay);
            // A failed write is not thrown. The composed text travels in the result so this boot
            // can still run on it.
            var writeFailure = TryWrite(path, composed.Json);

            return new AtlasSettingsFileResult(path, Composed: true, composed.OverlayApplied,
                SettingsDocument.CurrentVersion, SettingsDocument.CurrentVersion,
                writeFailure is null ? null : composed.Json, writeFailure);
        }

        // Only this process's migration is offered, so the document is carried to version 2.0.0 at
        // most.
        var migrated = SettingsDocument.Migrate(existing, new IDocumentMigration[] { new AtlasSettings() });

        // A document already at its version is never rewritten, which leaves the file's timestamp
        // and formatting untouched.
        if (!migrated.Moved)
            return new AtlasSettingsFileResult(path, Composed: false, OverlayApplied: false,
                migrated.VersionBefore, migrated.VersionAfter, null, null);

        // The backup is keyed by the version before migration, so the operator can restore the
        // pre-upgrade file.
        var bumpFailure = TryWrite(path, migrated.Json, backupFromVersion: migrated.VersionBefore);

        // Kind is passed only on this path. The other results keep the default, so Superseded can
        // only be true here.
        return new AtlasSettingsFileResult(path, Composed: false, OverlayApplied: false,
            migrated.VersionBefore, migrated.VersionAfter, bumpFailure is null ? null : migrated.Json,
            bumpFailure, migrated.Kind);
    }

    /// <summary>The embedded base <c>settings.config</c> template.</summary>
    /// <remarks>Null is an assembly that was not packaged with its resources — a defect, not a
    /// degraded state to render around.</remarks>
    public static string ReadEmbeddedBaseTemplate() =>
        ReadEmbeddedResource(FileName) ?? throw new InvalidOperationException(
            $"the embedded resource '{ResourceName(FileName)}' was not found, so " +
            $"{FileName} cannot be composed. This is a packaging defect in Selravo.Atlas, not an operator error.");

    /// <summary>The embedded environment overlay for <paramref name="environmentName"/>, or null when
    /// the assembly ships no overlay for it.</summary>
    public static string? ReadEmbeddedOverlayTemplate(string environmentName)
    {
        // The name is spliced into the resource name, as in "Production" giving
        // "settings.Production.config". A blank name would look up "settings..config".
        ArgumentException.ThrowIfNullOrWhiteSpace(environmentName);
        return ReadEmbeddedResource($"settings.{environmentName}.config");
    }

    /// <remarks>Best-effort: a read-only directory must not turn a host that can run anyway into a
    /// start-up failure. On failure a warning is returned so this boot runs on the in-memory text,
    /// with <see cref="AtlasSettingsFileResult.UnpersistedJson"/> telling the caller nothing reached disk.</remarks>
    private static string? TryWrite(string path, string json, SemVer? backupFromVersion = null)
    {
        try
        {
            // The settings directory may not exist on a first boot. A failure here is reported as
            // a warning like any write failure.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A backup is written only when migrating. A freshly composed file has nothing to back
            // up.
            if (backupFromVersion is { } backupFrom)
                ConfigFileWriter.WriteWithBackup(path, json, backupFrom);
            else
                ConfigFileWriter.WriteAtomic(path, json);

            return null;
        }
        catch (Exception ex)
        {
            // The message says the change is re-applied each start because nothing was persisted,
            // so the next boot repeats the same work.
            return $"{FileName} could not be written at '{path}', so this boot is running on an in-memory " +
                   $"copy and the change will be re-applied on every start: {ex.Message}";
        }
    }

    private static string? ReadEmbeddedResource(string fileName)
    {
        using var stream = Host.GetManifestResourceStream(ResourceName(fileName));
        // A missing resource returns null, so the caller decides whether that is fatal (base
        // template) or just means no overlay.
        if (stream is null)
            return null;

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Embedded resources are named from the assembly name plus the file name, so moving the
    /// templates into a folder would change the name and break the lookup.
    /// </summary>
    private static string ResourceName(string fileName) => $"{Host.GetName().Name}.{fileName}";
}
