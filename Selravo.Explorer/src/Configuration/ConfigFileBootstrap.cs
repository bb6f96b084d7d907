using Selravo.Core.Configuration.Migration;

namespace Selravo.Explorer.Configuration;

/// <summary>
/// What happened when a configuration file was prepared at startup: the overlay
/// composition, the in-place migration, and the top-up.
/// </summary>
/// <remarks>
/// <b>Callers must read <see cref="Warning"/> before <see cref="UnpersistedJson"/>.</b> When the
/// file could not be written back, <c>UnpersistedJson</c> is the prepared document the disk was
/// not told about.
/// </remarks>
/// <param name="Path">The file that was prepared.</param>
/// <param name="FileName">The file's name, for log messages.</param>
/// <param name="Composed">
/// <c>true</c> when the file did not exist and was composed from the shipped base template.
/// </param>
/// <param name="OverlayApplied">
/// <c>true</c> when <paramref name="Composed"/> was additionally overlaid with the
/// environment-named overlay file.
/// </param>
/// <param name="ToppedUpKeys">
/// Top-level keys the shipped base template defines that the document on disk did not
/// have. Empty on a fresh file and on an ordinary later boot.
/// </param>
/// <param name="VersionOnDisk">The document's own <c>version</c> as it was read.</param>
/// <param name="VersionAfterMigration">
/// The version the document is at once migration is complete -- <see cref="VersionOnDisk"/> when
/// no step applied.
/// </param>
/// <param name="ShippedVersion">The version this binary ships its templates at.</param>
/// <param name="TopUpDeferred">
/// <c>true</c> when the migrated document is not at <see cref="ShippedVersion"/>, so no keys were
/// topped up from the shipped template.
/// </param>
/// <param name="UnpersistedJson">
/// The prepared document when it could not be written to disk. Null on every other outcome.
/// </param>
/// <param name="Warning">
/// One operator-facing sentence describing what went wrong, for the caller to log. Null when
/// the document was written, or when there was nothing to write.
/// </param>
/// <param name="MigrationKind">
/// What kind of upgrade the migration pipeline applied. <see cref="DocumentChangeKind.Unchanged"/> on a
/// fresh file and on a file already current.
/// </param>
internal sealed record ConfigFileBootstrap(
    string Path,
    string FileName,
    bool Composed,
    bool OverlayApplied,
    IReadOnlyList<string> ToppedUpKeys,
    SemVer VersionOnDisk,
    SemVer VersionAfterMigration,
    SemVer ShippedVersion,
    bool TopUpDeferred,
    string? UnpersistedJson,
    string? Warning,
    DocumentChangeKind MigrationKind)
{
    /// <summary>Whether a migration step changed the document.</summary>
    public bool Migrated => MigrationKind != DocumentChangeKind.Unchanged;

    /// <summary>
    /// The prepared document is on disk, or there was nothing to write.
    /// </summary>
    public bool Persisted => UnpersistedJson is null;

    /// <summary>
    /// An existing file received a <see cref="DocumentChangeKind.Reshaped"/> migration that could
    /// not be written back.
    /// </summary>
    public bool Superseded =>
        !Composed && MigrationKind == DocumentChangeKind.Reshaped && UnpersistedJson is not null;

    /// <summary>Whether this call changed the file on disk.</summary>
    public bool Wrote => Persisted && (Composed || Migrated || ToppedUpKeys.Count > 0);
}
