using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Execution context providing scoped state for query execution.
/// </summary>
public class ExecutionContext
{
    /// <summary>
    /// The world hosting this execution.
    /// </summary>
    public World World { get; }

    /// <summary>
    /// Query parameters (e.g., $paramName).
    /// </summary>
    public IReadOnlyDictionary<string, object> Parameters { get; }

    /// <summary>
    /// Query cancellation token.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Access to raw scalar and compound properties at points in transaction time.
    /// </summary>
    public IPropertyRetrievalService PropertyRetrieval { get; }

    private DateTime? _queryNowUtc;

    /// <summary>
    /// A logical "now" for this execution, used as the query time when no timestamp is given.
    /// If not set, it defaults to the moment of the first access.
    /// </summary>
    public DateTime QueryNowUtc
    {
        // Fixed on first read so every later default-time lookup in this execution sees the same
        // instant.
        get => _queryNowUtc ??= DateTime.UtcNow;
    }

    /// <summary>
    /// The key includes the timestamp, so reads at different transaction times are cached apart; a
    /// cached null is returned too.
    /// </summary>
    private readonly Dictionary<(int entityId, int componentId, long timestamp), object?> _resolvedCache = new();

    public ExecutionContext(World world, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default, IPropertyRetrievalService? propertyRetrieval = null)
    {
        World = world;
        Parameters = parameters ?? new Dictionary<string, object>();
        CancellationToken = ct;
        PropertyRetrieval = propertyRetrieval ?? new PropertyRetrievalService(world, null, null, null);
    }

    /// <summary>
    /// Resolves a property for an entity at a specific transaction time.
    /// This implements Time Travel when a non-zero timestamp is provided.
    /// </summary>
    public async ValueTask<object?> ResolvePropertyAsync(int entityId, int componentId, long timestamp = 0)
    {
        var key = (entityId, componentId, timestamp);
        if (_resolvedCache.TryGetValue(key, out var cached))
            return cached;

        object? result;

        // Resolve order:
        // 1. Scalar leaf binding
        var eArchetype = World.GetEntityArchetype(entityId);
        // Leaf of a compound: when a calculated strategy is active the value is taken from the
        // derived compound, so the leaf agrees with the formula's output.
        if (World.TryGetCompoundLeafBinding(eArchetype, componentId, out var leafBinding, out var fieldPath) && leafBinding != null)
        {
            // HasLeafStrategy: check if an active edge "hasStrategy:<CompName>" at query time points
            // to a CalculatedStrategyNode. If so, the compound derivation must run so the formula
            // has access to the full compound container. Otherwise, fall through to normal leaf resolution.
            if (HasCalculatedCompoundStrategy(entityId, leafBinding.CompoundComponentId, timestamp))
            {
                // Recursing on the parent compound id goes through the compound branch and fills
                // its cache entry.
                var compoundVal = await ResolvePropertyAsync(entityId, leafBinding.CompoundComponentId, timestamp);
                result = ExtractLeafFromCompound(compoundVal, fieldPath!, leafBinding.Descriptor);
            }
            else
            {
                result = await PropertyRetrieval.ResolveAtAsync(entityId, componentId, timestamp, CancellationToken, this);
            }
        }
        // 2. Compound parent binding — skip if a calculated strategy is active so the formula
        //    can receive the empty compound container.
        else if (World.TryGetCompoundPropertyBinding(eArchetype, componentId, out var compoundBinding) && compoundBinding != null)
        {
            // With a calculated strategy the raw retrieval result is used instead of assembling
            // leaves, then normalized to a CompoundValue.
            if (HasCalculatedCompoundStrategy(entityId, componentId, timestamp))
            {
                result = await PropertyRetrieval.ResolveAtAsync(entityId, componentId, timestamp, CancellationToken, this);
                result = CompoundValueMaterializer.ToPortableCompound(result, compoundBinding.Descriptor);
            }
            else
            {
                result = await CompoundValueMaterializer.MaterializeAsync(this, entityId, compoundBinding, timestamp);
            }
        }
        else
        {
            result = await PropertyRetrieval.ResolveAtAsync(entityId, componentId, timestamp, CancellationToken, this);
        }

        // Results are stored only after resolution completes; a failed resolve caches nothing.
        _resolvedCache[key] = result;
        return result;
    }

    /// <summary>
    /// Keys depend on PushdownRequest equality; a request without value equality will only hit on
    /// the same instance.
    /// </summary>
    private readonly Dictionary<(int entityId, int compId, PushdownRequest req), IReadOnlyList<CompoundValue>> _rangeCache = new();

    public bool TryGetRangeFromCache(
        (int entityId, int compId, PushdownRequest req) key,
        out IReadOnlyList<CompoundValue> values)
    {
        if (_rangeCache.TryGetValue(key, out var v)) { values = v; return true; }
        values = Array.Empty<CompoundValue>();
        return false;
    }

    public void StoreRangeInCache(
        (int entityId, int compId, PushdownRequest req) key,
        IReadOnlyList<CompoundValue> values)
        => _rangeCache[key] = values;

    private bool HasCalculatedCompoundStrategy(int entityId, int compoundComponentId, long timestamp)
    {
        var compName = World.Components.GetName(compoundComponentId);
        // The relation type name is built from the component name, one relation type per compound
        // component.
        var strategyRelType = "urn:atlas:vocab:hasStrategy:" + compName;

        // Checked first so an unknown relation type returns false instead of being looked up by
        // id.
        if (!World.HasRelType(strategyRelType))
            return false;

        var relTypeId = World.GetRelTypeId(strategyRelType);
        // Timestamp 0 means "now", mapped to the fixed QueryNowUtc in ticks.
        var queryTime = timestamp == 0 ? QueryNowUtc.Ticks : timestamp;

        var edge = World.TemporalEdges.GetActive(entityId, relTypeId, queryTime);

        if (edge == null)
            return false;

        var targetEntity = World.GetEntity(edge.Value.TargetId);
        // Only a target whose entity name is exactly this URN counts as a calculated strategy.
        return targetEntity.Item1.Name == "urn:atlas:vocab:CalculatedStrategyNode";
    }

    private static object? ExtractLeafFromCompound(object? compound, string fieldPath, CompoundTypeDescriptor rootDescriptor)
    {
        if (compound == null) return null;
        // fieldPath is dotted, as in the leaf binding map, e.g. "address.city".
        var parts = fieldPath.Split('.');
        object? curr = compound;
        var currDesc = rootDescriptor;

        foreach (var part in parts)
        {
            if (curr == null) return null;

            object? next;
            switch (curr)
            {
                case CompoundValue cv:
                    next = cv.GetField(part);
                    break;
                case IDictionary<string, object?> dict:
                    next = dict.TryGetValue(part, out var dv) ? dv : null;
                    break;
                case System.Collections.IDictionary dict:
                    next = dict.Contains(part) ? dict[part] : null;
                    break;
                default:
                    // For record structs, fields are read with the descriptor getters for the
                    // current nesting level.
                    if (currDesc?.FieldGetters != null && currDesc.FieldGetters.TryGetValue(part, out var getter))
                        next = getter(curr);
                    else
                        next = null;
                    break;
            }

            curr = next;

            // Tracks the descriptor alongside the value; once a step has no nested descriptor,
            // later record-struct steps resolve to null.
            if (currDesc != null && currDesc.FieldIndex.TryGetValue(part, out var idx))
            {
                currDesc = currDesc.Fields[idx].NestedCompound;
            }
            else
            {
                currDesc = null;
            }
        }

        return curr;
    }
}
