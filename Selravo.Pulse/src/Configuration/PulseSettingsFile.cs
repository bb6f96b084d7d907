using Microsoft.Extensions.Logging;
using System.Reflection;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Pulse.Configuration;

/// <summary>
/// Creates the effective <c>settings.config</c> from its built-in templates when it does not yet exist
/// — and, when it does, brings it up to the current schema version.
/// </summary>
/// <remarks>
/// <para>
/// <b>A first start produces a settings file before anything has failed.</b> The templates ship with the
/// host assembly as embedded resources, so this needs nothing from the disk.
/// </para>
/// <para>
/// <b>An existing file is migrated as found.</b> <see cref="SettingsDocument.Migrate"/> is applied to it
/// with the <see cref="PulseSettings"/> migration, and the result is written back with a backup of the
/// previous version.
/// </para>
/// <para>
/// A version already at <see cref="SettingsDocument.CurrentVersion"/> skips the rewrite entirely — no
/// backup minted on every start of an up-to-date file. A migration that throws propagates. A write that
/// fails, by contrast, does not throw — a transient I/O error degrades the boot to an in-memory copy with
/// a warning rather than aborting it.
/// </para>
/// </remarks>
public static class PulseSettingsFile
{
    /// <summary>
    /// The host assembly. Embedded resources are named from <i>this</i>, not from
    /// <c>Assembly.GetEntryAssembly()</c>, which is not deterministic under the in-process test host.
    /// </summary>
    private static readonly Assembly Host = typeof(PulseSettingsFile).Assembly;

    /// <summary>The file name shared by every Pulse configuration layer.</summary>
    public const string FileName = "settings.config";

    /// <summary>
    /// Ensures <c>settings.config</c> in <paramref name="settingsDirectory"/> exists and is current,
    /// composing or migrating it from the built-in templates as needed.
    /// </summary>
    /// <param name="settingsDirectory">The directory holding the settings file (the data directory).</param>
    /// <param name="environmentName">The current environment name (e.g. <c>Development</c>).</param>
    /// <param name="logger">
    /// The logger the warnings are reported through. Optional, and only when given.
    /// </param>
    /// <returns>The outcome, including any warning a file that could not be written falls back to.</returns>
    public static PulseSettingsFileResult EnsureFromEmbeddedTemplates(
        string settingsDirectory, string environmentName, ILogger? logger = null) =>
        Ensure(settingsDirectory, ReadEmbeddedBaseTemplate(), ReadEmbeddedOverlayTemplate(environmentName), logger);

    /// <summary>
    /// Ensures <c>settings.config</c> in <paramref name="settingsDirectory"/> exists and is at the
    /// current schema version, composing or migrating it from the supplied templates as needed.
    /// </summary>
    /// <param name="settingsDirectory">The directory holding the settings file (the data directory).</param>
    /// <param name="baseTemplate">The shared base template (<c>settings.config</c>).</param>
    /// <param name="environmentOverlay">
    /// The environment overlay text, or <c>null</c>/whitespace when the resource is absent. Only used to
    /// compose a missing file — an existing file is <b>not</b> rewritten on every start just because
    /// the current overlay differs, since that silently discards operator edits.
    /// </param>
    /// <param name="logger">The logger the warnings are reported through, when given.</param>
    /// <returns>The outcome, including any warning a file that could not be written falls back to.</returns>
    /// <exception cref="ConfigurationFileUnreadableException">
    /// An existing <c>settings.config</c> cannot be read at all — so it is neither composed over nor
    /// migrated. See the class remarks for why this is deliberately not a no-op.
    /// </exception>
    public static PulseSettingsFileResult Ensure(
        string settingsDirectory,
        string baseTemplate,
        string? environmentOverlay,
        ILogger? logger = null)
    {
        // A blank directory would make Path.Combine yield a bare relative "settings.config"
        // resolved against the working directory. The base template may be empty but not null.
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        ArgumentNullException.ThrowIfNull(baseTemplate);

        // For example, "/data" gives "/data/settings.config".
        var path = Path.Combine(settingsDirectory, FileName);

        string? existing;
        try
        {
            // A missing file becomes null and selects composition. An existing empty file is a
            // non-null empty string, so it goes to migration and is never composed over. A file
            // deleted between the two calls throws and is reported as unreadable.
            existing = File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex)
        {
            // Composing over a file that cannot be *read* would silently replace the operator's
            // settings with the templates. Name the file that the IOException would not.
            throw new ConfigurationFileUnreadableException(FileName, path, ex);
        }

        if (existing is null)
        {
            // A null or whitespace overlay composes the base template alone, and OverlayApplied is
            // then taken from the composer.
            var composed = ConfigurationComposer.Compose(baseTemplate, environmentOverlay);

            // A first start has nothing to step through; it is born at the current version.
            var unpersisted = TryWrite(path, composed.Json);
            // Logging happens only when a logger was given. The warning is returned in the result
            // either way.
            if (unpersisted is not null) logger?.LogWarning("Pulse configuration: {Warning}", unpersisted);

            // Both versions are current, so Migrated is false. UnpersistedJson is set only when
            // the write failed, which keeps Persisted in step with the write.
            return new PulseSettingsFileResult(
                path,
                Composed: true,
                OverlayApplied: composed.OverlayApplied,
                VersionBefore: SettingsDocument.CurrentVersion,
                VersionAfter: SettingsDocument.CurrentVersion,
                UnpersistedJson: unpersisted is null ? null : composed.Json,
                Warning: unpersisted);
        }

        // An existing file is migrated as found through the Pulse settings migration.
        var migrated = SettingsDocument.Migrate(
            existing,
            new PulseSettings());

        // An unmoved document is not written back, so no backup is made and the file on disk stays
        // authoritative. MigrationKind stays Unchanged.
        if (!migrated.Moved)
        {
            return new PulseSettingsFileResult(
                path,
                Composed: false,
                OverlayApplied: false,
                VersionBefore: migrated.VersionBefore,
                VersionAfter: migrated.VersionAfter,
                UnpersistedJson: null,
                Warning: null);
        }

        // A file that could not be written leaves this boot running on the migrated copy, which is
        // reported under the migration's own kind together with its JSON.
        var unpersistedMigrated = TryWrite(path, migrated.Json, backupFromVersion: migrated.VersionBefore);
        // Logging happens only when a logger was given. The warning is also carried in the result.
        if (unpersistedMigrated is not null) logger?.LogWarning("Pulse configuration: {Warning}", unpersistedMigrated);

        // MigrationKind is passed only on this path. A Reshaped kind with a failed
        // write makes Superseded true, because the disk still holds the old values.
        return new PulseSettingsFileResult(
            path,
            Composed: false,
            OverlayApplied: false,
            VersionBefore: migrated.VersionBefore,
            VersionAfter: migrated.VersionAfter,
            UnpersistedJson: unpersistedMigrated is null ? null : migrated.Json,
            Warning: unpersistedMigrated,
            MigrationKind: migrated.Kind);
    }

    /// <summary>Reads the embedded base <c>settings.config</c> template.</summary>
    public static string ReadEmbeddedBaseTemplate() =>
        ReadEmbeddedResource(FileName) ?? throw new InvalidOperationException(
            $"the embedded resource '{ResourceName(FileName)}' was not found, so {FileName} cannot be " +
            "composed. This is a packaging defect in Selravo.Pulse, not an operator error.");

    /// <summary>
    /// Reads the embedded environment overlay for <paramref name="environmentName"/>.
    /// </summary>
    public static string? ReadEmbeddedOverlayTemplate(string environmentName)
    {
        // "Development" looks up "settings.Development.config", prefixed with the assembly name by
        // ResourceName.
        ArgumentException.ThrowIfNullOrWhiteSpace(environmentName);
        return ReadEmbeddedResource($"settings.{environmentName}.config");
    }

    /// <summary>A settings path currently in use that is not a usable <c>settings.config</c>.</summary>
    private static PulseSettingsFileResult Degraded(
        string path, string? unpersistedJson, ILogger? logger, string warning)
    {
        logger?.LogWarning("Pulse configuration: {Warning}", warning);

        return new PulseSettingsFileResult(
            path,
            Composed: false,
            OverlayApplied: false,
            VersionBefore: SemVer.Zero,
            VersionAfter: SemVer.Zero,
            UnpersistedJson: unpersistedJson,
            Warning: warning);
    }

    /// <summary>
    /// Writes <paramref name="json"/>, returning <c>null</c> on success or a warning on failure.
    /// </summary>
    private static string? TryWrite(string path, string json, SemVer? backupFromVersion = null)
    {
        try
        {
            // The directory is created together with any missing parents. An existing one is left
            // as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Only a migrated file mints a backup of its previous version; a freshly composed one
            // is written through the atomic path with nothing to preserve.
            if (backupFromVersion is { } v)
                ConfigFileWriter.WriteWithBackup(path, json, v);
            else
                ConfigFileWriter.WriteAtomic(path, json);

            // Null means success; callers treat any non-null value as the warning.
            return null;
        }
        catch (Exception ex)
        {
            // Every exception, including one from the backup step, becomes a warning here instead
            // of a throw. The message names the path and carries the exception's message.
            return $"{FileName} could not be written at '{path}', so this boot is running on an in-memory " +
                   $"copy and the change will be re-applied on every start: {ex.Message}";
        }
    }

    private static string? ReadEmbeddedResource(string fileName)
    {
        using var stream = Host.GetManifestResourceStream(ResourceName(fileName));
        // A missing resource returns null rather than throwing. The base template reader turns
        // that into a packaging error, while the overlay reader passes it on as "no overlay".
        if (stream is null) return null;
        // The default StreamReader honours a byte order mark and otherwise reads UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// An assembly named Selravo.Pulse gives "Selravo.Pulse.settings.config".
    /// </summary>
    private static string ResourceName(string fileName) => $"{Host.GetName().Name}.{fileName}";
}
