/*
 * Applies an ordered list of passes to a document, and separately provides a stepper that upgrades
 * a node one integer version at a time.
 */
using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

public sealed class MigrationRunner
{
    private readonly IReadOnlyList<IMigrationPass> _passes;

    public MigrationRunner(IReadOnlyList<IMigrationPass> passes)
    {
        _passes = passes;
    }

    public JsonObject Run(JsonObject root, IMigrationContext ctx)
    {
        foreach (var pass in _passes)
        {
            // Each pass receives the previous pass's result, which may be a different object.
            root = pass.Apply(root, ctx);
        }

        return root;
    }

    public static JsonObject RunChain(JsonObject node, int from, int to,
        Func<int, JsonObject, JsonObject> up)
    {
        if (from > to)
        {
            throw new InvalidOperationException(
                $"Cannot migrate downward: stored version {from} is newer than the target {to}. " +
                "An older binary opening a newer file is unsupported.");
        }

        // For example, from 2 to 5 calls up(2), up(3) and up(4); when from equals to, the node is
        // returned unchanged.
        for (var v = from; v < to; v++)
        {
            node = up(v, node);
        }

        return node;
    }
}
