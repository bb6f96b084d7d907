/*
 * Evaluates one calculated strategy for an entity. It reads a function URI from the strategy row,
 * looks up the compiled delegate, and turns each stored argument into a parameter-name → value
 * dictionary: literals pass through as they are, and property references come either from a
 * just-published trigger value or from the retrieval service. For multi-row functions it may then
 * add an anchor entry before the delegate is invoked. The caller's `visitedDeps` set is shared
 * across nested resolutions: each dependency is held in it only while its read is in flight, which
 * is how cycles are caught.
 */
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;
using ExecutionContext = Selravo.Atlas.QueryEngine.Execution.ExecutionContext;

namespace Selravo.Atlas.QueryEngine;

/// <summary>
/// Resolves calculated strategy columns by extracting function URI and arguments
/// from strategy components, collecting property arguments, and invoking the
/// compiled function delegate.
///
/// Each argument is either a literal value or a property reference
/// (<c>p/&lt;uri&gt;[/&lt;instanceUri&gt;]</c>), which is resolved via
/// <see cref="IPropertyRetrievalService"/> against the entity the property lives on
/// (or the caller entity when no <c>instanceUri</c> is given).
/// Strategy components carry their arguments in a single <c>@strategy:arguments</c> column.
/// </summary>
public class CalculatedStrategyResolver
{
    private readonly World _world;
    private readonly IFunctionRegistry _functionRegistry;
    private readonly IPropertyRetrievalService _retrieval;

    public CalculatedStrategyResolver(World world, IFunctionRegistry functionRegistry,
        IPropertyRetrievalService retrieval)
    {
        _world = world;
        _functionRegistry = functionRegistry;
        _retrieval = retrieval;
    }

    /// <summary>
    /// Returns null, without reading any arguments, when the function-URI component is
    /// unregistered, when the row holds no string URI, or when no delegate is registered for that
    /// URI. The trigger parameters describe a value just published for one component; a property
    /// reference that matches it uses that value instead of a stored read.
    /// </summary>
    public async ValueTask<object?> ResolveAsync(
        int entityId,
        Archetype strategyArchetype,
        int strategyRow,
        long timestamp,
        HashSet<(int entityId, int componentId)> visitedDeps,
        CancellationToken ct,
        ExecutionContext? executionContext = null,
        int triggerComponentId = -1,
        object? triggerValue = null,
        int triggerSourceEntityId = -1)
    {
        // 1. Read the function URI from the strategy component.
        if (!_world.Components.TryGetId("@strategy:functionUri", out int functionUriColId))
            return null;

        var functionUri = strategyArchetype.GetColumnUntyped(functionUriColId)?.GetBoxed(strategyRow) as string;
        if (functionUri == null)
            return null;

        var @delegate = _functionRegistry.TryGetDelegate(functionUri);
        if (@delegate == null)
            return null;

        // 2. Read the arguments array.
        var args = ReadStrategyArguments(strategyArchetype, strategyRow);

        // 3. Resolve each argument into a concrete CLR value for the delegate dict.
        var resolvedArgs = await ResolveArgumentsAsync(
            entityId, args, timestamp, visitedDeps, ct, executionContext,
            triggerComponentId, triggerValue, triggerSourceEntityId);

        // This runs after argument resolution because it reads the already-resolved CompoundValues
        // out of the dictionary.
        InjectAnchorIfMultiRow(functionUri, args, resolvedArgs);

        return @delegate(resolvedArgs);
    }

    /// <summary>
    /// For strategies backed by multi-row functions, locate any non-scalar argument
    /// whose parameter declares <c>isNormalizationAnchor</c> and inject its value
    /// as <c>{functionUri}/param/anchor</c>. When several arguments qualify, the last
    /// one in argument order wins.
    /// </summary>
    private void InjectAnchorIfMultiRow(
        string functionUri,
        IReadOnlyList<StrategyArgument> args,
        Dictionary<string, object?> callArgs)
    {
        if (!_world.TryGetFieldProvenance(out var index))
            return;
        if (index.GetFunctionMode(functionUri) != FunctionMode.MultiRow)
            return;

        // Keyed by parameter name, so if several anchor edges name the same parameter, the last
        // one in AllEdges order is kept.
        var anchorEdges = new Dictionary<string, FieldProvenanceEdge>(StringComparer.Ordinal);
        foreach (var (fnUri, _, edge) in index.AllEdges())
        {
            if (!string.Equals(fnUri, functionUri, StringComparison.Ordinal))
                continue;
            if (!edge.ContributesToNormalizationAnchor)
                continue;
            anchorEdges[edge.ParameterName] = edge;
        }
        if (anchorEdges.Count == 0)
            return;

        object? chosen = null;
        // Walking in ascending Order and overwriting `chosen` makes the last qualifying argument
        // win. Only arguments whose resolved value is a CompoundValue with a non-null leaf at the
        // edge's field path qualify. Example: if arguments with Order 1 and 2 both qualify, the
        // leaf from Order 2 is injected.
        foreach (var arg in args.OrderBy(a => a.Order))
        {
            if (!anchorEdges.TryGetValue(arg.ParameterName, out var edge))
                continue;
            if (!callArgs.TryGetValue(arg.ParameterName, out var resolved))
                continue;
            if (resolved is not CompoundValue cv) continue;
            var leaf = cv.GetField(edge.InputFieldPath);
            if (leaf != null)
            {
                chosen = leaf;
            }
        }
        if (chosen == null) return;

        // For a function URI u, the key is u followed by "/param/anchor". It sits alongside the
        // ordinary parameter-name keys in the same dictionary.
        callArgs[functionUri + "/param/anchor"] = chosen;
    }

    /// <summary>
    /// When the arguments column is unregistered, or the row value is not an
    /// IReadOnlyList&lt;StrategyArgument&gt;, this yields an empty list, so the delegate receives
    /// an empty dictionary.
    /// </summary>
    private IReadOnlyList<StrategyArgument> ReadStrategyArguments(Archetype strategyArchetype, int strategyRow)
    {
        if (!_world.Components.TryGetId("@strategy:arguments", out int argsColId))
            return Array.Empty<StrategyArgument>();

        return strategyArchetype.GetColumnUntyped(argsColId)?.GetBoxed(strategyRow)
               as IReadOnlyList<StrategyArgument> ?? Array.Empty<StrategyArgument>();
    }

    private async ValueTask<Dictionary<string, object?>> ResolveArgumentsAsync(
        int entityId,
        IReadOnlyList<StrategyArgument> args,
        long timestamp,
        HashSet<(int entityId, int componentId)> visitedDeps,
        CancellationToken ct,
        ExecutionContext? ctx,
        int triggerComponentId,
        object? triggerValue,
        int triggerSourceEntityId)
    {
        var result = new Dictionary<string, object?>(args.Count);

        // Arguments are awaited one at a time in list order. A repeated parameter name keeps the
        // later value, and a source of any other kind stores null.
        foreach (var arg in args)
        {
            object? resolved = arg.Source switch
            {
                LiteralArgSource lit => lit.Value,
                PropRefArgSource propRef => await ResolvePropertyReferenceAsync(
                    entityId, propRef, timestamp, visitedDeps, ct, ctx,
                    triggerComponentId, triggerValue, triggerSourceEntityId),
                _ => null
            };

            result[arg.ParameterName] = resolved;
        }

        return result;
    }

    private async ValueTask<object?> ResolvePropertyReferenceAsync(
        int callerEntityId,
        PropRefArgSource propRef,
        long timestamp,
        HashSet<(int entityId, int componentId)> visitedDeps,
        CancellationToken ct,
        ExecutionContext? ctx,
        int triggerComponentId,
        object? triggerValue,
        int triggerSourceEntityId)
    {
        // An unregistered property URI resolves to null rather than failing the whole call.
        if (!_world.Components.TryGetId(propRef.PropertyUri, out var propCompId))
            return null;

        // Without an InstanceUri the property is read from the caller entity. An InstanceUri that
        // is not in the URI index yields null, and the retrieval service is never consulted.
        int targetEntityId = callerEntityId;
        if (propRef.InstanceUri != null
            && !_world.UriToEntityIndex.TryGetValue(propRef.InstanceUri, out targetEntityId))
        {
            return null;
        }

        if (propCompId == triggerComponentId)
        {
            // The trigger shortcut applies when no source entity was given (negative) or when the
            // target is that source. Otherwise the property is read through the normal path below.
            if (triggerSourceEntityId < 0 || targetEntityId == triggerSourceEntityId)
            {
                var sourceArchetype = _world.GetEntityArchetype(targetEntityId);

                if (!_world.IsCompoundPropertyUri(propCompId))
                {
                    // Scalar trigger: coerce the delivered value to the property's range.
                    var scalarRange = _world.TryGetScalarPropertyRange(sourceArchetype, propCompId);
                    return XsdCoercion.FromColumn(triggerValue, scalarRange);
                }

                // Compound trigger: rebuild the compound value from the published leaf snapshot.
                if (triggerValue is CompoundLeafSnapshot leafSnapshot
                    && _world.TryGetCompoundPropertyBinding(sourceArchetype, propCompId,
                        out var triggerBinding)
                    && triggerBinding != null)
                {
                    return CompoundValueMaterializer.FromLeafSnapshot(
                        triggerBinding, leafSnapshot.LeafValues);
                }
            }
        }

        // The (entity, component) pair marks this dependency as in progress. Finding it already in
        // the set means resolution has looped back to itself.
        var depKey = (targetEntityId, propCompId);
        if (!visitedDeps.Add(depKey))
        {
            throw new InvalidOperationException(
                $"Circular dependency detected resolving property '{propRef.PropertyUri}' " +
                $"on entity {targetEntityId}");
        }

        try
        {
            var resolved = await _retrieval.ResolveAtAsync(targetEntityId, propCompId,
                timestamp, ct, ctx);

            return resolved;
        }
        finally
        {
            // Removing the key once the read finishes lets sibling branches reach the same
            // dependency without a false cycle. Example: if A uses B and C, and both use D, then D
            // is removed after B's path so C's path can add it again.
            visitedDeps.Remove(depKey);
        }
    }
}
