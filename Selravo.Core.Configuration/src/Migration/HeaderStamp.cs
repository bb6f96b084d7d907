namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;

/// <summary>
/// The one exact shape permitted to have no migration step behind it at all.
/// </summary>
/// <remarks>
/// Renders by patching the stamp into the raw text, so foreign edits survive byte for byte.
/// </remarks>
public static class HeaderStamp
{
  /// <summary>
  /// Whether the migrated document differs from the original in nothing but the version header
  /// and its schema snapshot.
  /// </summary>
  /// <remarks>
  /// True means rendering carries nothing but the header forward, so the text can be patched
  /// instead of re-serialised.
  /// </remarks>
  public static bool IsTheOnlyChange(JsonObject before, JsonObject after)
  {
    _ = before ?? throw new ArgumentNullException(nameof(before));
    _ = after ?? throw new ArgumentNullException(nameof(after));

    return JsonNode.DeepEquals(WithoutHeader(before), WithoutHeader(after));
  }

  /// <summary>
  /// The text with the stamp patched in: <c>version</c> always, and the schema snapshot where
  /// the caller measured one.
  /// </summary>
  public static string PatchInto(
    string json,
    SemVer version,
    JsonObject? schemas = null)
  {
    // Only the version, and each module entry of the schema snapshot, are patched, so every other
    // byte of the text is kept.
    var patched = JsonTextPatch.SetValue(json, ["version"], version.ToJson());

    if (schemas is not null)
      foreach (var (module, schema) in schemas)
        patched = JsonTextPatch.SetValue(patched, ["schemas", module], schema?.DeepClone());

    return patched;
  }

  /// <summary>
  /// The document's schema snapshot, if it carries one.
  /// </summary>
  public static JsonObject? SchemasOf(JsonObject document)
  {
    _ = document ?? throw new ArgumentNullException(nameof(document));

    return JsonCase.Get(document, "schemas") as JsonObject;
  }

  /// <summary>
  /// A copy of the tree with the header removed, <b>for comparison only</b>.
  /// </summary>
  static JsonObject WithoutHeader(JsonObject document)
  {
    // Cloned so removing the header never alters the caller's tree.
    var copy = (JsonObject)document.DeepClone();
    JsonCase.Remove(copy, "version");
    JsonCase.Remove(copy, "schemas");
    return copy;
  }
}
