namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;

/// <summary>
/// Resolves contexts from explicit mappings and buffers metadata remap writes.
/// </summary>
/// <remarks>
/// For migration steps that resolve references against known tables, record rewrites,
/// or host module ids without opening a store during one conversion. Unknown names resolve to null.
/// </remarks>
public sealed class InMemoryMigrationContext : IMigrationContext
{
  readonly IReadOnlyDictionary<string, string> _nameToId;
  readonly IReadOnlyDictionary<string, string> _idToType;
  /// <summary>
  /// Keyed on file and old id together, so the same old id can map differently in two files; a
  /// later remap for the same pair overwrites the earlier one.
  /// </summary>
  readonly Dictionary<(string ConfigFile, string OldId), string> _remaps = [];

  /// <summary>
  /// Initializes context from name-to-id and id-to-type mappings.
  /// </summary>
  /// <remarks>
  /// Name lookup is case-insensitive. Remap writes are kept for the caller and
  /// do not mutate the supplied reference tables.
  /// </remarks>
  /// <param name="nameToId">
  /// Case-insensitive live reference name to id map.
  /// </param>
  /// <param name="idToType">
  /// Id to configuration type map.
  /// </param>
  public InMemoryMigrationContext(
    IReadOnlyDictionary<string, string> nameToId,
    IReadOnlyDictionary<string, string> idToType)
  {
    // Copied into a new dictionary so lookups ignore case even when the caller's map was
    // case-sensitive; two names differing only in case make this constructor throw.
    _nameToId = new Dictionary<string, string>(nameToId, StringComparer.OrdinalIgnoreCase);
    // Kept as given, so type lookups follow the caller's own comparer.
    _idToType = idToType;
  }

  /// <summary>
  /// A fresh empty context for steps that never resolve names or ids.
  /// </summary>
  /// <remarks>
  /// Useful for document level steps that do not call
  /// resolution APIs.
  /// </remarks>
  public static InMemoryMigrationContext Empty => new(
    new Dictionary<string, string>(),
    new Dictionary<string, string>());

  /// <inheritdoc />
  /// <remarks>
  /// Defaults to null.
  /// </remarks>
  public string? HostClientId { get; init; }

  /// <inheritdoc />
  public string? ResolveId(string name) =>
    _nameToId.TryGetValue(name, out var id) ? id : null;

  /// <inheritdoc />
  public string? ResolveType(string id) =>
    _idToType.TryGetValue(id, out var type) ? type : null;

  /// <inheritdoc />
  public void RecordRemap(string configFile, string oldId, string newId) =>
    _remaps[(configFile, oldId)] = newId;

  /// <inheritdoc />
  public string? ResolveRemap(string configFile, string oldId) =>
    _remaps.TryGetValue((configFile, oldId), out var newId) ? newId : null;
}
