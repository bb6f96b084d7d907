using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Unwinds a compound property: for each input row, retrieves the compound property value
/// for the entity at <see cref="_entitySlot"/> via cortex, then emits one output row per
/// compound element with the element bound to <see cref="_outputSlot"/>.
///
/// Fires push-down parameters to the cortex via IPropertyRetrievalService.ResolveRangeAsync —
/// the cortex materialises the filter/sort/skip/limit at the storage layer, not the query
/// layer, so only qualifying rows cross the cortex boundary.
/// </summary>
public class UnwindPropertyOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly int _entitySlot;
    private readonly int _outputSlot;
    private readonly int _componentId;
    private readonly PushdownRequest _pushdown;

    private IEnumerator<CompoundValue>? _currentElements;
    private Row? _currentInputRow;
    private Row _current;

    public UnwindPropertyOperator(
        PhysicalOperator input,
        int entitySlot,
        int outputSlot,
        int componentId,
        PushdownRequest pushdown)
    {
        _input = input;
        _entitySlot = entitySlot;
        _outputSlot = outputSlot;
        _componentId = componentId;
        _pushdown = pushdown;
    }

    protected override void Open()
    {
        // The input is initialized with this operator's slot count, so both rows share one slot
        // layout.
        _input.Init(Context, SlotCount);
        _currentElements = null;
        _currentInputRow = null;
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // Advance within compound elements for the current input row
            if (_currentElements != null && _currentElements.MoveNext())
            {
                // Copies only the slots both rows have, so an input row narrower or wider than
                // this operator's slot count never indexes out of range.
                for (int i = 0; i < _currentInputRow!.SlotCount && i < _current.SlotCount; i++)
                    _current[i] = _currentInputRow[i];
                _current[_outputSlot] = _currentElements.Current;
                return true;
            }

            // Reached when the element list is exhausted or none exists yet; an empty list yields
            // no rows and moves on to the next input row.
            _currentElements?.Dispose();
            _currentElements = null;

            if (!await _input.MoveNextAsync())
                return false;

            // Cloned because the input may reuse its Current row on its next MoveNextAsync, while
            // this row is replayed once per element.
            _currentInputRow = _input.Current.Clone();

            // Only entity references and edges with a non-negative edge entity id can carry the
            // property; anything else, including null, maps to -1.
            int entityId = _currentInputRow[_entitySlot] switch
            {
                EntityRef er => er.EntityId,
                EdgeRef edge when edge.EdgeEntityId >= 0 => edge.EdgeEntityId,
                _ => -1,
            };
            // Rows without a resolvable entity produce no output rather than a row with an empty
            // output slot.
            if (entityId < 0)
                continue;

            // ResolveValuesAsync goes through the cortex's range retrieval, which
            // materialises filter + sort + skip + limit at the storage layer; any
            // residual the cortex can't honor is applied locally.
            var compoundValues = await ResolveValuesAsync(entityId);
            _currentElements = compoundValues.GetEnumerator();
        }
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        _currentElements?.Dispose();
        _input.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Fetches the compound-property value list for an entity through the cached
    /// range pipeline. Pushes the request through IPropertyRetrievalService.ResolveRangeAsync
    /// — the cortex materialises the filter/sort/skip/limit at the storage layer, so only
    /// qualifying rows cross the cortex boundary. When the cortex can't honor filter/sort,
    /// the residual is layer-local and we apply it here on the materialized values.
    /// </summary>
    private async ValueTask<IReadOnlyList<CompoundValue>> ResolveValuesAsync(int entityId)
    {
        // The pushdown request is part of the key, so two unwinds of the same component with
        // different filter, sort or paging never share cached values.
        var cacheKey = (entityId, _componentId, _pushdown);
        if (Context.TryGetRangeFromCache(cacheKey, out var cached))
            return cached!;

        var result = await Context.PropertyRetrieval.ResolveRangeAsync(
            entityId, _componentId, _pushdown, Context.CancellationToken);

        var residual = result.Residual;
        var values = result.Values;
        // The residual keeps the storage service's output as is when it could honor the whole
        // request.
        if (!residual.IsEmpty)
        {
            values = Pushdown.PushdownEvaluator.Apply(
                values,
                residual.Predicate,
                residual.SortKeys,
                residual.Limit,
                residual.Skip);
        }

        // The cached list already has the residual applied, so a cache hit skips both the
        // retrieval and the local evaluation.
        Context.StoreRangeInCache(cacheKey, values);
        return values;
    }
}
