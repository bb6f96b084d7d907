using System.Collections.Generic;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// The settings document: its file name, its shipped version and the entry
/// points for migrating it.
/// </summary>
public static class SettingsDocument
{
    public const string FileName = "settings.config";

    /// <summary>Builds the runner for the settings document from the host's steps.</summary>
    public static MigrationRunner RunnerFor(params IDocumentMigration[] hostSteps)
        => RunnerFor((IReadOnlyList<IDocumentMigration>)hostSteps, passesAfter: null);

    /// <summary>
    /// Builds the runner for the settings document from the host's steps and
    /// the passes to run after them.
    /// </summary>
    public static MigrationRunner RunnerFor(
        IReadOnlyList<IDocumentMigration> hostSteps,
        Func<string, IReadOnlyList<IMigrationPass>>? passesAfter)
        => MigrationRunnerSet.Build(hostSteps, passesAfter).For(FileName)
           ?? throw new InvalidOperationException(
               $"no migration runner was built for '{FileName}': this host declared no step targeting it. " +
               "Every host owns its own v0→v1 — an identity where the product is greenfield, the " +
               "AuthUnderPulse fold where it has documents installed at customer sites. Without one, an " +
               "unversioned document would load silently as though it were current.");

    /// <summary>Migrates a settings document to the shipped version.</summary>
    public static MigratedDocument Migrate(string json, params IDocumentMigration[] hostSteps)
        => DocumentMigrator.Migrate(Descriptor, json, hostSteps, null);

    /// <summary>The version a settings document states.</summary>
    public static SemVer VersionOf(string json)
        => DocumentMigrator.VersionOf(Descriptor, json);

    /// <summary>
    /// A document stating a version above this one was written by a newer product.
    /// </summary>
    public static readonly SemVer CurrentVersion = ReleaseVersion.Current;

    /// <summary>
    /// Only the version key is declared non-default. The set ignores case, so "Version" counts too.
    /// </summary>
    public static readonly IReadOnlySet<string> NonDefaultAxes =
        new HashSet<string>([VersionHeader.VersionKey], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static initialisers run in text order, so this must stay below CurrentVersion and
    /// NonDefaultAxes. Placed above them, it would capture their unset values.
    /// </summary>
    public static IVersionedDocument Descriptor { get; } =
        new VersionedDocument(FileName, CurrentVersion, NonDefaultAxes);
}
