using Selravo.Core.Configuration.Migration;

namespace Selravo.Pulse.Configuration;

/// <summary>
/// The outcome of ensuring the effective <c>settings.config</c> for a data directory.
/// </summary>
/// <param name="Path">The absolute path of the effective settings file.</param>
/// <param name="Composed">
/// <c>true</c> when the file did not exist and was composed from the templates.
/// </param>
/// <param name="OverlayApplied">
/// <c>true</c> when a non-empty environment overlay fed the composition.
/// </param>
/// <param name="VersionBefore">
/// The effective document's schema version before this call. Equals
/// <see cref="SettingsDocument.CurrentVersion"/> for a file composed this boot and
/// for one whose version was already current; lower when the on-disk file was migrated here.
/// </param>
/// <param name="VersionAfter">
/// The effective document's schema version after this call — always
/// <see cref="SettingsDocument.CurrentVersion"/>.
/// </param>
/// <param name="UnpersistedJson">
/// The effective document's JSON, present only when the file could not be written and the run is
/// proceeding on this in-memory copy; <c>null</c> when the file is authoritative and persisted.
/// </param>
/// <param name="Warning">
/// Non-null when the file could not be written, so this boot is running on an unpersisted in-memory copy.
/// Surface it loudly.
/// </param>
/// <param name="MigrationKind">
/// How the file was brought to the current version; <see cref="DocumentChangeKind.Unchanged"/> when it
/// already was or was composed this boot. <see cref="DocumentChangeKind.HeaderOnly"/> marks a version
/// advance alone; <see cref="DocumentChangeKind.Reshaped"/> marks values being rewritten.
/// </param>
/// <remarks>
/// <para>
/// The result reports on the <b>file</b>. When the file could not be written, <see cref="UnpersistedJson"/>
/// holds the copy this run proceeds on instead, and <see cref="Superseded"/> marks the case in which that
/// copy differs from an existing file on disk.
/// </para>
/// <para>
/// There is deliberately no separate signal for a file that could not be <i>read</i>: an unreadable
/// existing file throws (see <see cref="PulseSettingsFile"/>), since silently substituting the templates
/// for a file the operator wrote is data loss.
/// </para>
/// </remarks>
public sealed record PulseSettingsFileResult(
    string Path,
    bool Composed,
    bool OverlayApplied,
    SemVer VersionBefore,
    SemVer VersionAfter,
    string? UnpersistedJson,
    string? Warning,
    DocumentChangeKind MigrationKind = DocumentChangeKind.Unchanged)
{
    /// <summary>Gets whether the file was brought up to a newer schema version by this call.</summary>
    public bool Migrated => VersionAfter > VersionBefore;

    /// <summary>
    /// Gets whether the on-disk file is authoritative: <c>false</c> when the run is proceeding on an
    /// in-memory fallback because the file could not be written.
    /// </summary>
    public bool Persisted => UnpersistedJson is null;

    /// <summary>
    /// Gets whether the value this run uses is known to <b>differ from the file on disk</b>.
    /// </summary>
    /// <remarks>
    /// This is the case for an existing file whose normalised values could not be written: the file on
    /// disk still holds the old values, while <see cref="UnpersistedJson"/> holds the ones this run uses.
    /// </remarks>
    public bool Superseded => !Composed && MigrationKind == DocumentChangeKind.Reshaped && UnpersistedJson is not null;
}
