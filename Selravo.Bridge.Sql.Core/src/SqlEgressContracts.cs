using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// One bound SQL parameter of a batched write. <c>Name</c> is the bind name; <c>Value</c> is the value to bind.
/// </summary>
public readonly record struct SqlParam(string Name, object? Value);

/// <summary>
/// One column of a staged (bulk) write: a logical name plus a <see cref="SqlEgressValueKind"/> tag that the dialect
/// reads when it stages the batch.
/// </summary>
public readonly record struct SqlEgressColumn(string Name, SqlEgressValueKind Kind);

/// <summary>
/// The outcome of <see cref="ISqlEgressDialect.StageBatchAsync"/>: the identifier that replaces the <c>{{source}}</c>
/// token, an optional SQL prelude that runs ahead of the statement on the same command, and an optional callback that
/// binds parameters to that command.
/// </summary>
public readonly record struct SqlEgressStagedBatch(string SourceIdentifier, string? Prelude = null, Action<DbCommand>? BindParameters = null);

/// <summary>
/// A snapshot of the database server: its version string and the current database name.
/// </summary>
public readonly record struct SqlEgressServerDescription(string ServerVersion, string Database);

/// <summary>
/// Column naming for egress descriptions: a leaf whose path is unique keeps its bare path, and a path shared by several
/// leaves is rendered as "ns:path" using the namespace of the leaf's property URI. Colliding leaves without a namespace
/// keep the bare path.
/// </summary>
internal static class SqlEgressDescriptionColumns
{
    private const string OntologyPrefix = "urn:atlas:ontology:";

    /// <summary>
    /// Names come back in the same order as the leaves, one per leaf, so index y of the result
    /// names leaves[y].
    /// </summary>
    public static IReadOnlyList<string> Names(IReadOnlyList<Selravo.Bridge.Abstractions.EgressSchemaLeaf> leaves)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        // Paths are counted with ordinal comparison, so "Name" and "name" are separate paths and
        // neither counts as a collision.
        foreach (var l in leaves) seen[l.Path] = seen.GetValueOrDefault(l.Path) + 1;
        var names = new string[leaves.Count];
        for (var y = 0; y < leaves.Count; y++)
        {
            var l = leaves[y];
            // Only shared paths get a prefix. A unique leaf keeps its bare path even when its URI
            // has a namespace.
            names[y] = seen[l.Path] > 1 && Namespace(l.PropertyUri) is { Length: > 0 } ns
                ? ns + ":" + l.Path
                : l.Path;
        }
        return names;
    }

    /// <summary>
    /// Portion of the property URI before its final local segment:
    /// "urn:atlas:ontology:&lt;domain&gt;:&lt;type&gt;:&lt;prop&gt;" → "&lt;domain&gt;:&lt;type&gt;"
    /// (local name begins at the last colon; a colon-free or root-local URI has no namespace).
    /// </summary>
    public static string? Namespace(string? propertyUri)
    {
        if (string.IsNullOrEmpty(propertyUri)) return null;
        var canonical = propertyUri.StartsWith(OntologyPrefix, StringComparison.Ordinal)
            ? propertyUri[OntologyPrefix.Length..]
            : propertyUri;
        var i = canonical.LastIndexOf(':');
        // E.g. "urn:atlas:ontology:geo:Site:name" becomes "geo:Site:name" and then "geo:Site";
        // ":name" has its only colon at index 0 and yields null.
        return i > 0 ? canonical[..i] : null;
    }
}
