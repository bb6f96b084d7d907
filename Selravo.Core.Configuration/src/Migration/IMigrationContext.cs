namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// The environment a migration step reads while it converts a document.
/// </summary>
public interface IMigrationContext
{
  /// <summary>
  /// The id a live reference name resolves to, or null when it is unknown.
  /// </summary>
  string? ResolveId(string name);

  /// <summary>
  /// The configuration type of an id, or null when it is unknown.
  /// </summary>
  string? ResolveType(string id);

  /// <summary>
  /// Records that an id in the given file was replaced by another.
  /// </summary>
  void RecordRemap(string configFile, string oldId, string newId);

  /// <summary>
  /// The id that replaced <paramref name="oldId"/> in the given file, or null.
  /// </summary>
  string? ResolveRemap(string configFile, string oldId);

  /// <summary>
  /// The host's own client id, when known.
  /// </summary>
  string? HostClientId => null;
}
