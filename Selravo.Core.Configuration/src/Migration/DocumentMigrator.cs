namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;
using Selravo.Core.Configuration;

/// <summary>
/// Carries a raw document across the version boundary, without knowing what a settings file
/// or a pipeline strip looks like, so the same pass serves both and the settings file keeps
/// its own reader.
/// </summary>
public static class DocumentMigrator
{
  /// <summary>
  /// Migrates one document from whatever version it is stamped to
  /// <see cref="ReleaseVersion.Current"/>.
  /// </summary>
  /// <remarks>
  /// Runs <see cref="DocumentMigrationPass.Apply"/>, stamps the result at
  /// <see cref="ReleaseVersion.Current"/> where it is below it, and renders it.
  /// </remarks>
  /// <param name="document">
  /// What the document is called, as migration context and in diagnostics.
  /// </param>
  /// <param name="json">
  /// The document as it sits on disk.
  /// </param>
  /// <param name="hostSteps">
  /// The host's steps for this document, in any order; the pass sorts them ascending itself.
  /// </param>
  /// <param name="context">
  /// Environment steps read. <c>null</c> runs them against empty tables and
  /// <see cref="IMigrationContext.HostClientId"/> of null.
  /// </param>
  /// <exception cref="MigrationStepMissingException">
  /// The document is below a version the supplied steps reach only partway up, so it is
  /// genuinely behind the chain being offered it.
  /// </exception>
  public static MigratedDocument Migrate(
    IVersionedDocument document,
    string json,
    IReadOnlyList<IDocumentMigration> hostSteps,
    IMigrationContext? context = null)
  {
    _ = document ?? throw new ArgumentNullException(nameof(document));
    _ = json ?? throw new ArgumentNullException(nameof(json));
    _ = hostSteps ?? throw new ArgumentNullException(nameof(hostSteps));

    // Refused rather than passing straight through, because an unversioned document would
    // otherwise load as though current.
    if (hostSteps.Count is 0)
      throw new InvalidOperationException(
        $"no migration runner was built for '{document.FileName}': " +
        "this host declared no step targeting it. Without one, an unversioned document would " +
        "load silently as though it were current.");

    // Both chain checks run before parsing, so an invalid step set fails even for a document that
    // would need no step.
    MigrationCoverage.AssertDocumentChainComplete(hostSteps);

    MigrationCoverage.AssertNoStepAboveRelease(hostSteps);

    var before = Parse(document, json);

    // DeepClone, not DeepEquals on the original: the passes rewrite the tree in place, so
    // DeepEquals would compare a tree against itself.
    var untouched = (JsonObject)before.DeepClone();

    var pass = new DocumentMigrationPass(document.FileName, hostSteps);

    var after = pass.Apply(before, context ?? InMemoryMigrationContext.Empty);

    // Stamped only when lower, so a document already stamped above the current release keeps its
    // higher version.
    if (VersionHeader.ReadDocumentVersion(after) < ReleaseVersion.Current)
      VersionHeader.WriteDocumentVersion(after, ReleaseVersion.Current);

    // The clone, not the parsed tree, is passed as before, since Apply may have rewritten that
    // tree in place.
    return Render(json, untouched, after);
  }

  /// <summary>
  /// Turns a before/after pair of parsed trees into the migrator's one answer.
  /// </summary>
  /// <remarks>
  /// Exposed so a caller that must keep its own parse classifies with the same
  /// rules rather than copies of them.
  /// </remarks>
  /// <param name="original">
  /// The document's original JSON text, retained to patch header-only changes.
  /// </param>
  /// <param name="before">
  /// Parsed tree before migration.
  /// </param>
  /// <param name="after">
  /// Parsed tree after migration.
  /// </param>
  public static MigratedDocument Render(string original, JsonObject before, JsonObject after)
  {
    _ = original ?? throw new ArgumentNullException(nameof(original));
    _ = before ?? throw new ArgumentNullException(nameof(before));
    _ = after ?? throw new ArgumentNullException(nameof(after));

    var fromVersion = VersionHeader.ReadDocumentVersion(before);
    var toVersion = VersionHeader.ReadDocumentVersion(after);

    // Unchanged hands back the original text itself, so the caller can skip writing the file.
    if (JsonNode.DeepEquals(before, after))
      return new MigratedDocument(
        original,
        fromVersion,
        toVersion,
        DocumentChangeKind.Unchanged);

    // Changes limited to the header (and the schema snapshot stamped alongside it) are
    // rendered by patching the raw text so foreign edits survive byte-for-byte.
    if (HeaderStamp.IsTheOnlyChange(before, after))
      return new(
        HeaderStamp.PatchInto(
          original,
          toVersion,
          HeaderStamp.SchemasOf(after)),
        fromVersion,
        toVersion,
        DocumentChangeKind.HeaderOnly);

    // Only a real reshape re-serialises the whole tree, losing the original formatting.
    return new(
      after.ToJsonString(ConfigurationJson.WriteOptions),
      fromVersion,
      toVersion,
      DocumentChangeKind.Reshaped);
  }

  /// <summary>
  /// Reads the document's version stamp.
  /// </summary>
  public static SemVer VersionOf(IVersionedDocument document, string json) =>
    VersionHeader.ReadDocumentVersion(Parse(document, json));

  /// <summary>
  /// Whether this document is stamped below its <see cref="IVersionedDocument.ShippedVersion"/>.
  /// </summary>
  public static bool IsBelowShipped(IVersionedDocument document, string json) =>
    VersionOf(document, json) < document.ShippedVersion;

  /// <summary>
  /// The path of the snapshot taken before overwriting the document at
  /// <paramref name="path"/> stamped at <paramref name="from"/>.
  /// </summary>
  public static string BackupPathFor(IVersionedDocument document, string path, SemVer from)
  {
    return ConfigFileWriter.BackupPathFor(path, from);
  }

  /// <summary>
  /// A root that is an array or scalar makes the as-cast yield null and raises the error naming the
  /// file.
  /// </summary>
  static JsonObject Parse(IVersionedDocument document, string json) =>
    JsonNode.Parse(json, nodeOptions: null, ConfigurationJson.ReadOptions) as JsonObject
    ?? throw new InvalidOperationException(
      $"'{document.FileName}' is not an object-rooted JSON document, so it carries neither a version header nor keys to top up.");
}
