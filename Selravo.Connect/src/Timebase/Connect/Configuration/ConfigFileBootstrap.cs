using Selravo.Core.Configuration.Migration;

namespace Selravo.Connect.Configuration;

/// <summary>
/// The result of preparing one <c>*-settings.json</c> file before its config
/// is bound: a composed create, a legacy-injection overlay, and/or a schema
/// migration.
///
/// <see cref="Wrote"/> — a changed file was written before binding, so the first
/// IOptions read sees it.
/// </summary>
internal sealed record ConfigFileBootstrap(
    string                         Path,
    string                         FileName,
    bool                           Composed,
    bool                           OverlayApplied,
    IReadOnlyList<string>          ToppedUpKeys,
    SemVer                         VersionBefore,
    SemVer                         VersionAfter,
    string?                        UnpersistedJson,
    string?                        Warning,
    DocumentChangeKind             MigrationKind)
{
    /// <summary>True when the migration ladder actually ran.</summary>
    public bool Migrated => MigrationKind != DocumentChangeKind.Unchanged;

    /// <summary>False when a migration left the file to be written at bind time.</summary>
    public bool Persisted => UnpersistedJson is null;

    /// <summary>True when an existing (not composed) file was migrated but its result was not yet written.</summary>
    public bool Superseded =>
        !Composed && MigrationKind == DocumentChangeKind.Reshaped && UnpersistedJson is not null;

    /// <summary>True when a changed, persisted file is on disk before binding.</summary>
    public bool Wrote => Persisted && (Composed || Migrated || ToppedUpKeys.Count > 0);
}
