namespace Selravo.Core.Configuration.Migration;

using System.Text.Json.Nodes;

/// <summary>
/// The record containers configuration documents write, either as a JSON array or as a
/// name-keyed object.
/// </summary>
/// <remarks>
/// One definition of what a container is, so every reader agrees on both shapes.
/// </remarks>
internal static class ConfigRecords
{
  /// <summary>
  /// The records carried at the given container's property, in document order.
  /// </summary>
  /// <remarks>
  /// Anything that is neither an array nor an object at that property, or an element that is not itself
  /// an object, is skipped rather than reported.
  /// </remarks>
  public static IReadOnlyList<JsonObject> In(
    JsonObject root,
    string recordsProperty)
  {
    // Non-object entries are skipped in both shapes, so the list can be shorter than the
    // container.
    var records = new List<JsonObject>();

    switch (root[recordsProperty])
    {
      case JsonObject objectShaped:
        // Record names are dropped; only the object values are returned, in property order.
        foreach (var (recordName, recordValue) in objectShaped)
          if (recordValue is JsonObject objectValue)
            records.Add(objectValue);
        break;

      case JsonArray arrayShaped:
        foreach (var element in arrayShaped)
          if (element is JsonObject record)
            records.Add(record);
        break;
    }

    return records;
  }

  /// <summary>
  /// Whether the document carries a container at this property, in either shape.
  /// </summary>
  /// <remarks>
  /// This is what distinguishes "the container is there and holds nothing" from "there is no such
  /// container", so callers that must not mistake an unrecognised document for an empty one ask this
  /// rather than checking for an array.
  /// </remarks>
  public static bool HasContainer(JsonObject root, string recordsProperty) =>
    root[recordsProperty] is JsonObject or JsonArray;
}
