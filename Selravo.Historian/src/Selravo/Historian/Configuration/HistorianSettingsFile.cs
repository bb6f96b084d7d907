using System.Text.Json.Nodes;

using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;


namespace Selravo.Historian.Configuration;


/// <summary>
/// Provisions and migrates the Historian <c>settings.config</c>.
///
/// When no settings file exists yet, the embedded base template is composed with the
/// embedded overlay of the active environment and the composition is written out.
///
/// When a settings file exists, it is migrated to the current document version. A file
/// that moved is rewritten with a backup of the version it was written under; a file that
/// did not move is left untouched.
///
/// A file that cannot be written is not an error: the result carries the in-memory JSON
/// and a warning text instead.
/// </summary>
public static class HistorianSettingsFile
{
    /// <summary>
    /// Also the name of the embedded base template; overlays are named
    /// settings.{environment}.config.
    /// </summary>
    public const string FileName = "settings.config";

    /// <summary>
    /// Templates are read from the assembly that holds this class, not from the entry assembly.
    /// </summary>
    private static readonly System.Reflection.Assembly Host = typeof(HistorianSettingsFile).Assembly;

    /// <summary>
    /// Provisions or migrates the settings file from the Historian's own embedded base
    /// template and the embedded overlay of the given environment.
    /// </summary>
    public static HistorianSettingsFileResult EnsureFromEmbeddedTemplates(
        string settingsDirectory,
        string environmentName
    ) =>
        Ensure(
            settingsDirectory,
            ReadEmbeddedBaseTemplate(),
            ReadEmbeddedOverlayTemplate(environmentName)
        );

    /// <summary>
    /// Provisions or migrates the settings file with both templates supplied by the caller.
    /// </summary>
    /// <param name="settingsDirectory">
    /// The directory that holds the <c>*.config</c> files.
    /// </param>
    /// <param name="baseTemplate">
    /// The base JSON. Never null.
    /// </param>
    /// <param name="environmentOverlay">
    /// The overlay JSON for the active environment, composed over the base.
    /// <see langword="null"/> to use the base alone.
    /// </param>
    public static HistorianSettingsFileResult Ensure(
        string settingsDirectory,
        string baseTemplate,
        string? environmentOverlay
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        ArgumentNullException.ThrowIfNull(baseTemplate);

        string target = Path.Combine(settingsDirectory, FileName);
        string? existing;
        try
        {
            // Exists is checked before the read, so a file that vanishes in between throws and is
            // reported as unreadable, not composed anew.
            existing = File.Exists(target)
                ? File.ReadAllText(target)
                : null;
        }
        catch (Exception e)
        {
            // A file that is present but unreadable must not be replaced by the defaults,
            // so it is reported as unreadable instead.
            throw new ConfigurationFileUnreadableException(FileName, target, e);
        }

        // No file yet: compose base and overlay and write the composition out.
        if (existing is null)
        {
            ComposedConfiguration composed = ConfigurationComposer.Compose(baseTemplate, environmentOverlay);
            string? warning = TryWrite(target, composed.Json);
            // A fresh file is written at the current version, so VersionBefore equals VersionAfter
            // and Migrated is false.
            return new HistorianSettingsFileResult(
                Path: target,
                Composed: true,
                OverlayApplied: composed.OverlayApplied,
                VersionBefore: SettingsDocument.CurrentVersion,
                VersionAfter: SettingsDocument.CurrentVersion,
                UnpersistedJson: warning is null ? null : composed.Json,
                Warning: warning
            );
        }

        // HistorianSettings is the only migration passed, and it targets 2.0.0.
        MigratedDocument migration =
            SettingsDocument.Migrate(existing, [new HistorianSettings()]);

        // The existing file is already current: nothing to write.
        if (!migration.Moved)
        {
            return new HistorianSettingsFileResult(
                Path: target,
                Composed: false,
                OverlayApplied: false,
                VersionBefore: migration.VersionBefore,
                VersionAfter: migration.VersionAfter,
                UnpersistedJson: null,
                Warning: null
            );
        }

        // Passing the version the file was written under makes this path write with a backup
        // rather than atomically.
        string? persistWarning = TryWrite(
            target,
            migration.Json,
            backupFromVersion: migration.VersionBefore
        );

        // Only this result sets MigrationKind; the other two keep the default.
        return new HistorianSettingsFileResult(
            Path: target,
            Composed: false,
            OverlayApplied: false,
            VersionBefore: migration.VersionBefore,
            VersionAfter: migration.VersionAfter,
            UnpersistedJson: persistWarning is null ? null : migration.Json,
            Warning: persistWarning,
            MigrationKind: migration.Kind
        );
    }


    // -- the embedded templates: base settings.config + overlay settings.{environment}.config -------------------------------

    /// <summary>
    /// Reads the Historian's embedded base template, <c>settings.config</c>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The base template is not embedded.
    /// </exception>
    public static string ReadEmbeddedBaseTemplate() =>
        ReadEmbeddedResource(FileName)
        ?? throw new InvalidOperationException(
            $"the embedded resource '{ResourceName(FileName)}' was not found, so {FileName} cannot be " +
            "composed. This is a packaging defect in Selravo.Historian, not an operator error."
        );

    /// <summary>
    /// Reads the embedded overlay <c>settings.{environmentName}.config</c>, or
    /// <see langword="null"/> when the environment has no embedded overlay.
    /// </summary>
    public static string? ReadEmbeddedOverlayTemplate(string environmentName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(environmentName);
        // The name is used verbatim and resource lookup is case-sensitive, so its casing must
        // match the embedded name.
        return ReadEmbeddedResource("settings." + environmentName + ".config");
    }

    // Writes the settings file: with a backup of the given version when one is passed, atomically otherwise.
    // A failed write is returned as warning text rather than thrown.
    private static string? TryWrite(string path, string json, SemVer? backupFromVersion = default)
    {
        try
        {
            // Not null here because target came from Path.Combine with a non-blank directory; an
            // existing directory is left as is.
            _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Null means a freshly composed file, which has no earlier version to back up.
            if (backupFromVersion is SemVer from)
            {
                ConfigFileWriter.WriteWithBackup(path, json, from);
            }
            else
            {
                ConfigFileWriter.WriteAtomic(path, json);
            }

            return null;
        }
        catch (Exception e)
        {
            // Any exception, such as a denied permission or a full disk, ends up here; callers see
            // it through Warning and Persisted.
            return
                $"{FileName} could not be written at '{path}', so this boot is running on an in-memory " +
                $"copy and the change will be re-applied on every start: {e.Message}";
        }
    }

    // Embedded resources are named `<assembly name>.<file name>`.
    private static string ResourceName(string fileName) => Host.GetName().Name + "." + fileName;

    /// <summary>
    /// Returns null for a missing resource; the base template reader turns that into an exception,
    /// the overlay reader does not.
    /// </summary>
    private static string? ReadEmbeddedResource(string fileName)
    {
        using Stream? stream = Host.GetManifestResourceStream(ResourceName(fileName));
        if (stream is null)
        {
            return null;
        }

        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}


/// <summary>
/// What creating or migrating the settings file did, including a warning text when the file could not be written.
/// </summary>
public sealed record HistorianSettingsFileResult(
    string Path,
    bool Composed,
    bool OverlayApplied,
    SemVer VersionBefore,
    SemVer VersionAfter,
    string? UnpersistedJson,
    string? Warning,
    DocumentChangeKind MigrationKind = default
)
{
    /// <summary>
    /// True only when migration raised the version; false for fresh files and for files left
    /// unchanged.
    /// </summary>
    public bool Migrated => VersionAfter > VersionBefore;

    /// <summary>
    /// A non-null UnpersistedJson means the write failed and this boot runs on that copy.
    /// </summary>
    public bool Persisted => UnpersistedJson is null;

    /// <summary>
    /// True only for an existing file whose reshaping migration could not be written back.
    /// </summary>
    public bool Superseded =>
        !Composed && MigrationKind == DocumentChangeKind.Reshaped && UnpersistedJson is not null;
};
