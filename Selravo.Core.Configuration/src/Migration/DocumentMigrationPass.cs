namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;

/// <summary>
/// The whole-document pass: reads the document's version and runs the steps that lie
/// above it in ascending order.
/// </summary>
/// <remarks>
/// <para>
/// Public because consumers drive it directly against files the host never sees.
/// </para>
/// <para>
/// Down is never run here; the pass only runs steps upward.
/// </para>
/// </remarks>
public sealed class DocumentMigrationPass : IMigrationPass
{
  readonly string _configFile;
  readonly IReadOnlyList<IDocumentMigration> _stepsAscending;

  /// <summary>
  /// Target a pass reports when no step is declared.
  /// </summary>
  static readonly SemVer FloorWithNoDeclaredSteps = new(1, 0, 0);

  /// <summary>
  /// Initializes the pass for one document.
  /// </summary>
  /// <param name="configFile">
  /// Document the pass serves, named in gap exceptions.
  /// </param>
  /// <param name="steps">
  /// Every step registered for this document, in any order (sorted ascending here, stably).
  /// </param>
  public DocumentMigrationPass(
    string configFile,
    IReadOnlyList<IDocumentMigration> steps)
  {
    _configFile = configFile;

    var sorted = new List<IDocumentMigration>();
    // OrderBy is a stable sort, so steps declaring the same version keep their registration order.
    sorted.AddRange(steps.OrderBy(step => step.Version));
    _stepsAscending = [.. sorted];

    // The highest step version is the target, so an empty step list reports 1.0.0.
    Target = _stepsAscending.Count is 0
      ? FloorWithNoDeclaredSteps
      : _stepsAscending[^1].Version;
  }

  /// <inheritdoc />
  public SemVer Target { get; }

  /// <inheritdoc />
  public JsonObject Apply(JsonObject root, IMigrationContext ctx)
  {
    var current = VersionHeader.ReadDocumentVersion(root);

    // A document stamped at or above the target, including one from a newer release, is returned
    // untouched.
    if (current >= Target)
      return root;

    // A nonzero current version with no step at or below it is a gap. Fail loud instead of
    // returning a document without the conversions it claims.
    var hasStepAtOrBelowCurrent =
      _stepsAscending.Count > 0 &&
      (current == SemVer.Zero || current >= _stepsAscending[0].Version);

    // Example: with steps at 2.0 and 3.0, a document at 1.5 has no step at or below it and throws,
    // while 0.0.0 or 2.4 proceed.
    if (!hasStepAtOrBelowCurrent)
      throw new MigrationStepMissingException(
        _configFile,
        current,
        Target,
        current);

    // Each step receives the previous step's output, so a step may return a new root rather than
    // mutate the old one.
    foreach (var step in _stepsAscending.Where(step => step.Version > current))
      root = step.Up(root, ctx);

    return root;
  }
}
