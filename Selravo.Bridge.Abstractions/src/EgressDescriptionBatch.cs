using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One replayed type description for a type-description subscription: the raw describe tree
/// and its schema flattened into scalar leaves. The target that receives it owns and
/// disposes it, as it does data batches.
/// </summary>
public sealed record EgressDescriptionBatch(
    EgressSubscription Subscription,
    TypeDescriptionDto Raw,
    IReadOnlyList<EgressSchemaLeaf> Leaves) : IDisposable
{
    /// <summary>The catalog metadata view of the subscription's world, when the host has one.</summary>
    public IEgressMetadata? Metadata { get; init; }

    /// <summary>When the bridge emitted this batch (UTC).</summary>
    public DateTime EmitTime { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Flattens a type's schema tree depth-first into its scalar, enum and endpoint-id leaves.
    /// A leaf's path joins the node names from its root with dots; compound and composite
    /// nodes contribute their fields, not a leaf of their own.
    /// </summary>
    public static IReadOnlyList<EgressSchemaLeaf> Flatten(TypeDescriptionDto description)
    {
        ArgumentNullException.ThrowIfNull(description);
        var leaves = new List<EgressSchemaLeaf>();
        foreach (var node in description.Schema ?? [])
        {
            Add(leaves, node, prefix: null);
        }
        return leaves;
    }

    private static void Add(List<EgressSchemaLeaf> leaves, SchemaNodeDto node, string? prefix)
    {
        var path = prefix is null ? node.Name : prefix + "." + node.Name;
        if (node.Fields is { Length: > 0 } fields)
        {
            foreach (var child in fields)
            {
                Add(leaves, child, path);
            }
            return;
        }
        if (node.Kind is SchemaNodeKind.Compound or SchemaNodeKind.Composite)
        {
            return;
        }
        leaves.Add(new EgressSchemaLeaf(
            path,
            node.Column ?? node.Uri ?? path,
            node.Uri ?? string.Empty,
            node.TypeUri ?? string.Empty,
            node.Kind,
            node.IsTimeAxis,
            node.EnumTypeUri));
    }

    /// <summary>Ends the target's ownership; the batch holds managed objects only.</summary>
    public void Dispose()
    {
    }
}
