using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration;

 /// <summary>
 /// The release migrator's only writing path: a read-time layer of one document's changes onto
 /// another. Both sides are parsed with the instance's lenient document options, so layering is
 /// tolerant of comments and trailing commas exactly as the loader is.
 /// </summary>
public static class ConfigurationComposer
{
  /// <summary>
  /// Composes <paramref name="overlayJson"/> over <paramref name="baseJson"/>: object-into-object
  /// merges, scalars and arrays replace wholesale, comments and trailing commas are tolerated and
  /// the base's formatting is preserved wherever the overlay leaves a node untouched. A null or
  /// blank overlay yields the base with only its header stamped.
  /// </summary>
  public static ComposedConfiguration Compose(string baseJson, string overlayJson, SchemaAxis schemaAxis = null)
  {
    if (string.IsNullOrWhiteSpace(overlayJson))
      return new ComposedConfiguration(Stamp(baseJson, schemaAxis), OverlayApplied: false);

    // Both roots are checked before anything is stamped. A non-object root on either side throws
    // rather than composing.
    var target = Parse(baseJson, "base");
    var overlay = Parse(overlayJson, "overlay");

    // The text path: the overlay's edits applied as textual node replacements so the base's
    // comments and any fragment the overlay leaves alone survive byte for byte. A shape the
    // span walk declines simply takes the re-serialise path below.
    var textEdits = TextEdits(target, overlay);

    // TextEdits must read the target before this call changes it. Once patched, every overlay key
    // exists in the target, so the missing-member check would never decline.
    Patch(target, overlay);
    return new ComposedConfiguration(Stamp(ComposedText(baseJson, textEdits, target), schemaAxis), OverlayApplied: true);
  }

  /// <summary>
  /// The composer is the release migrator's only write path, so it is the one place the release
  /// version is stamped into a composed document's header. When the caller names its schema axis,
  /// the composed document's per-type schema versions are minted and patched in as well: whatever
  /// was there before is replaced by this release's versions for the types the composed document carries.
  /// </summary>
  private static string Stamp(string composed, SchemaAxis schemaAxis)
    => Selravo.Core.Configuration.Migration.HeaderStamp.PatchInto(composed, ReleaseVersion.Current, MintSchemas(composed, schemaAxis));

  private static JsonObject MintSchemas(string composed, SchemaAxis schemaAxis)
  {
    if (schemaAxis is null)
      return null;

    // Types are read from the composed text, so a type the overlay brings in is stamped too. Every
    // type gets the same current release version.
    var types = schemaAxis.TypesPresent(Parse(composed, "composed"));
    if (types.Count is 0)
      return null;

    var schemas = new JsonObject();
    foreach (var type in types)
      schemas[type] = ReleaseVersion.Current.ToJson();

    return schemas;
  }

  private static void Patch(JsonObject target, JsonObject overlay)
  {
    foreach (var entry in overlay.ToList())
    {
      // Keys match an existing base key case-insensitively. For example, overlay "logging" lands
      // on the base's "Logging" and keeps that spelling instead of adding a second member.
      var key = MatchingKey(target, entry.Key);
      // Only an object laid onto an object recurses. A scalar, array, null, or an object replacing
      // a non-object replaces the member whole. The clone is needed because the node already
      // belongs to the overlay tree and cannot take a second parent.
      if (target[key] is JsonObject targetObject && entry.Value is JsonObject overlayObject)
        Patch(targetObject, overlayObject);
      else
        target[key] = entry.Value?.DeepClone();
    }
  }

  /// <summary>
  /// The same patch walk, but recording each change as a node edit the text patcher can make over
  /// the base document. Returns null the moment a change has no clean text form — the overlay
  /// adds a member the base does not carry — and the composer then takes the re-serialise path,
  /// so comments are never silently half-mangled.
  /// </summary>
  private static List<(string[] Path, JsonNode Value)> TextEdits(JsonObject target, JsonObject overlay, string[] prefix = null)
  {
    var edits = new List<(string[], JsonNode)>();
    foreach (var entry in overlay)
    {
      var key = MatchingKey(target, entry.Key);
      if (!target.ContainsKey(key))
        return null;

      // The path carries the base's spelling of each key, so the text patcher finds the member as
      // written.
      var path = (prefix ?? []).Append(key).ToArray();
      if (target[key] is JsonObject targetObject && entry.Value is JsonObject overlayObject)
      {
        var nested = TextEdits(targetObject, overlayObject, path);
        // One missing member anywhere, even deep inside a nested object, abandons every edit, not
        // just that branch.
        if (nested is null)
          return null;
        edits.AddRange(nested);
      }
      else
      {
        edits.Add((path, entry.Value));
      }
    }
    return edits;
  }

  /// <summary>
  /// The composed text: the base with every overlay edit applied as text, kept only when
  /// re-parsed it equals the patched tree the overlay produces (the composer falls back to
  /// re-serialising the whole document whenever the overlay touches a shape the patcher cannot
  /// edit as text). That full re-serialisation is the only place the base's comments are lost;
  /// the fallback is accepted there, not engineered around.
  /// </summary>
  private static string ComposedText(string baseJson, List<(string[] Path, JsonNode Value)> edits, JsonObject patched)
  {
    if (edits is not null)
    {
      try
      {
        var text = baseJson;
        foreach (var (path, value) in edits)
          text = JsonTextPatch.SetValue(text, path, value);

        if (JsonNode.DeepEquals(Parse(text, "composed"), patched))
          return text;
      }
      catch (Exception error) when (error is JsonException or System.InvalidOperationException)
      {
        // A shape the patcher could not edit as text falls through to re-serialising the tree.
      }
    }
    return patched.ToJsonString(ConfigurationJson.WriteOptions);
  }

  private static string MatchingKey(JsonObject target, string overlayKey)
  {
    foreach (var existing in target)
      if (string.Equals(existing.Key, overlayKey, System.StringComparison.OrdinalIgnoreCase))
        return existing.Key;
    return overlayKey;
  }

  private static JsonObject Parse(string json, string side)
    => JsonNode.Parse(json, documentOptions: ConfigurationJson.ReadOptions) as JsonObject
      ?? throw new System.InvalidOperationException($"the {side} configuration document cannot be composed: its root is not a JSON object, so an overlay has nothing to patch by key.");
}
