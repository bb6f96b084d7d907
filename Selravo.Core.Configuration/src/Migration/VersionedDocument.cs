namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// One versioned document the version-aware pipeline owns.
/// </summary>
/// <param name="FileName">
/// The document's file name, under the application storage directory.
/// </param>
/// <param name="ShippedVersion">
/// Where the store stamps a file that carries no version.
/// </param>
/// <param name="NonDefaultAxes">
/// Identity axes this copy sets off their defaults.
/// </param>
public sealed record VersionedDocument(
  string FileName,
  SemVer ShippedVersion,
  IReadOnlySet<string> NonDefaultAxes) : IVersionedDocument
{
  /// <summary>
  /// The settings document, which migrates its own keys rather than per-section steps.
  ///
  /// Its shipped floor is <see cref="SettingsDocument.CurrentVersion"/>.
  /// </summary>
  public static VersionedDocument KnobsOnly(string fileName) =>
    new(fileName, SettingsDocument.CurrentVersion, SettingsDocument.NonDefaultAxes);
}
