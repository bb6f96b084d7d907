using System;
using System.Collections.Generic;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The shape of a type as known to a bridge plugin: the schema its data events carry (scalar
/// and compound roots) plus each scalar member's <see cref="EgressSchemaLeaf"/> metadata,
/// keyed by its wire path. Built from decoded <see cref="TypeDescriptionDto"/> batches via
/// <see cref="EgressDescriptionBatch.Flatten"/>; immutable once built. Synthetic entries
/// (<see cref="EgressSchemaLeaf.IsSynthetic"/>) are metadata-only and carry no owning schema
/// node, so a path that is absent from <see cref="LeavesByPath"/> but present in
/// <see cref="RootNames"/> is readable (a compound root such as <c>dpp</c>).
/// </summary>
/// <param name="TypeUri">The canonical type URI these leaves belong to.</param>
/// <param name="Label">The type's catalog display label, or <c>null</c>.</param>
/// <param name="LeavesByPath">
/// Scalar leaves (catalog and synthetic), keyed by wire path, ordinal-compared.
/// </param>
/// <param name="RootNames">
/// The type schema's own (non-synthetic) root names. A path is a scalar root when it is a
/// catalog leaf here; it is a compound root when a schema node bears that name but no scalar
/// leaf does. Synthetic roots never appear here (they are no document node).
/// </param>
public sealed record EgressTypeDeclaration(
    string TypeUri,
    string Label,
    IReadOnlyDictionary<string, EgressSchemaLeaf> LeavesByPath,
    IReadOnlySet<string> RootNames)
{
    /// <summary>
    /// Builds a declaration from one (merged) type description: all schema leaves via
    /// <see cref="EgressDescriptionBatch.Flatten"/> and every root name the schema carries.
    /// </summary>
    public static EgressTypeDeclaration From(TypeDescriptionDto description)
    {
        // Ordinal comparison keeps path lookups exact and culture-independent, matching the
        // ordinal contract stated for LeavesByPath.
        var leaves = new Dictionary<string, EgressSchemaLeaf>(StringComparer.Ordinal);
        foreach (EgressSchemaLeaf leaf in EgressDescriptionBatch.Flatten(description))
        {
            // Indexer assignment, not Add: a duplicate wire path from Flatten replaces the earlier
            // leaf instead of throwing, so the last one wins.
            leaves[leaf.Path] = leaf;
        }

        // Roots use the same ordinal comparer so IsCompoundRoot compares names exactly as
        // IsScalarRoot does.
        var roots = new HashSet<string>(StringComparer.Ordinal);
        // A null schema yields an empty root set, so every name then reads as neither a compound
        // root nor a schema root.
        foreach (SchemaNodeDto node in description.Schema ?? Array.Empty<SchemaNodeDto>())
        {
            // HashSet.Add ignores repeated root names, so duplicate schema nodes collapse to one
            // entry.
            roots.Add(node.Name);
        }

        return new EgressTypeDeclaration(description.TypeUri, description.Label, leaves, roots);
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a scalar root of this type: a catalog leaf here.
    /// </summary>
    public bool IsScalarRoot(string name) => LeavesByPath.ContainsKey(name);

    /// <summary>
    /// Whether <paramref name="name"/> is a compound (nested-structure) root of this type: a
    /// schema root with no scalar leaf of that name.
    /// </summary>
    public bool IsCompoundRoot(string name) =>
        RootNames.Contains(name) && !LeavesByPath.ContainsKey(name);
}
