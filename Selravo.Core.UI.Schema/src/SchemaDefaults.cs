using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Selravo.Core.UI.Schema;

/// <summary>
/// Produces a <c>JsonObject</c> tree from a schema: scalar defaults plus nested branches
/// for fields that have sub-fields.
/// </summary>
public static class SchemaDefaults
{
    /// <summary>
    /// Ids must be unique per level; a repeated Id overwrites the earlier entry. An empty list
    /// yields {}.
    /// </summary>
    public static JsonObject Build(IEnumerable<PropertyMetadata> fields)
    {
        var root = new JsonObject();
        foreach (var p in fields)
        {
            // A field with sub-fields always becomes a nested object, and its own Default is
            // ignored. Fields with no sub-fields and a null Default are left out.
            if (p.Fields is { Count: > 0 }) root[p.Id] = Build(p.Fields);
            else if (p.Default is not null) root[p.Id] = JsonValue.Create(p.Default);
        }
        return root;
    }
}
