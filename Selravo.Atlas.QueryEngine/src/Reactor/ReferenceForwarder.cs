/*
 * Mirrors changes of one target component onto alias cells, which it writes and then republishes
 * on the same bus. Start subscribes, seeds the aliases from current source values, then starts a
 * background loop. The loop hands each event from the subscription to ProcessEvent, which looks up
 * the alias endpoints and calls RelayValue or RelayWatermark. RelayValue reads the source cell,
 * coerces the value, writes it with the cell helpers and then publishes. Start, RunAsync and
 * StopAsync share the subscription and the cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.QueryEngine.Reactor;

/// <summary>
/// Per-referenced-component alias relay: subscribes to one target component's value-change feed and, for every value
/// or watermark event, repeats it at each alias endpoint taken from the World's <see cref="ReferenceRouting"/> map.
/// Values are coerced to the alias column's type and written into the alias cell before being republished.
/// On start, aliases whose source already holds a value are seeded once.
/// </summary>
public sealed class ReferenceForwarder
{
    private readonly World _world;
    private readonly int _targetComponentId;
    private readonly IPropertyChangeBus _bus;
    private readonly ILogger _log;
    private readonly ReferenceRouting _routing;

    private readonly CancellationTokenSource _cts = new();
    private IPropertyChangeSubscription? _sub;
    private Task? _runTask;

    public ReferenceForwarder(World world, int targetComponentId, IPropertyChangeBus bus, ILogger? logger = null)
    {
        _world = world;
        _targetComponentId = targetComponentId;
        _bus = bus;
        _log = logger ?? NullLogger.Instance;
        // The routing map is captured once here, so routing changes made in the World later are
        // not seen by this instance. A missing or null map falls back to ReferenceRouting.Empty,
        // which leaves nothing to seed and drops every event.
        _routing = (world.TryGetReferenceRouting(out var r) && r is not null) ? r : ReferenceRouting.Empty;
    }

    public int TargetComponentId => _targetComponentId;

    public void Start()
    {
        // Only _runTask is checked, so a repeated Start, even after StopAsync, returns without
        // subscribing again.
        if (_runTask is not null) return;

        // The subscription is opened before the seed, so events raised while seeding go to the
        // subscription reader that the loop later drains.
        _sub = _bus.Subscribe(_targetComponentId, null, SubscriberMode.Unbounded);
        PublishStartupSnapshot();
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        // Cancelling first ends the read loop. The subscription is then disposed and the loop task
        // awaited, and failures of either are ignored so shutdown always completes.
        _cts.Cancel();
        if (_sub is not null)
        {
            try { await _sub.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        if (_runTask is not null)
        {
            try { await _runTask.ConfigureAwait(false); } catch { }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        if (_sub is null) return;
        try
        {
            await foreach (var evt in _sub.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Each event has its own try block, so one failing relay is logged and the loop
                // goes on with the next event.
                try { ProcessEvent(evt); }
                catch (Exception ex) { _log.LogError(ex, "ReferenceForwarder (targetComp={TargetComp}) failed to relay an event for entity {Entity}", _targetComponentId, evt.EntityId); }
            }
        }
        catch (OperationCanceledException) { }
        catch (System.Threading.Channels.ChannelClosedException) { }
    }

    private void PublishStartupSnapshot()
    {
        try
        {
            foreach (var (key, aliasEndpoints) in _routing.SourceToAliasEndpoints)
            {
                var (srcEntity, srcComp) = key;
                if (srcComp != _targetComponentId) continue;
                var diag = _bus.GetDiagnostics(srcEntity, _targetComponentId);
                // The seed reuses the source's last watermark only if the bus recorded it in the
                // current world generation. For example, diagnostics from generation 3 while the
                // world is at generation 4 give long.MinValue.
                long preSeedTs = diag.WorldGeneration == _world.Generation ? diag.LastWatermarkT : long.MinValue;
                foreach (var ep in aliasEndpoints)
                {
                    if (ep.TargetComponent != _targetComponentId) continue;
                    // A compound endpoint is seeded when at least one remapped source leaf holds a
                    // non-null value. A scalar endpoint is seeded when the target component cell
                    // itself is non-null.
                    bool hasValue = ep.IsCompound
                        ? ep.LeafRemap.Keys.Any(leaf => ReadCell(srcEntity, leaf) is not null)
                        : ReadCell(srcEntity, _targetComponentId) is not null;
                    if (!hasValue) continue;
                    RelayValue(ep, srcEntity, preSeedTs);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "ReferenceForwarder (targetComp={TargetComp}) failed to publish its startup snapshot", _targetComponentId);
        }
    }

    private void ProcessEvent(PropertyChangeEvent evt)
    {
        // Events tagged with generation 0 are accepted. Events tagged with any other generation
        // that differs from the world's are stale and dropped.
        if (evt.WorldGeneration != 0 && evt.WorldGeneration != _world.Generation) return;

        var key = (evt.EntityId, evt.ComponentId);
        // The lookup uses the event's own entity and component. Pairs with no alias routing are
        // ignored.
        if (!_routing.SourceToAliasEndpoints.TryGetValue(key, out var aliasEndpoints)) return;

        foreach (var endpoint in aliasEndpoints)
        {
            switch (evt)
            {
                case PropertyValueChanged v:
                    // RelayValue re-reads the source cell instead of taking a value from the
                    // event, so the alias gets the cell's contents at relay time.
                    RelayValue(endpoint, v.EntityId, v.Timestamp);
                    break;
                case PropertyWatermarkAdvanced w:
                    RelayWatermark(endpoint, w.Timestamp);
                    break;
            }
        }
    }

    private void RelayValue(AliasEndpoint endpoint, int sourceEntity, long timestamp)
    {
        // The generation is read once, so every publish from this relay carries the same
        // generation even if the world advances meanwhile.
        long gen = _world.Generation;

        if (endpoint.IsCompound)
        {
            var snapshot = new Dictionary<int, object?>(endpoint.LeafRemap.Count);
            foreach (var (srcLeaf, aliasLeaf) in endpoint.LeafRemap)
            {
                var read = ReadCell(sourceEntity, srcLeaf);
                var coerced = CoerceForAlias(endpoint.AliasEntity, aliasLeaf, read);
                WriteCell(endpoint.AliasEntity, aliasLeaf, coerced);
                // Each leaf gets its value event, then its watermark. Only after all leaves is the
                // whole alias component published as a CompoundLeafSnapshot keyed by alias leaf
                // id.
                _bus.Publish(new PropertyValueChanged(endpoint.AliasEntity, aliasLeaf, timestamp, coerced) { WorldGeneration = gen });
                _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, aliasLeaf, timestamp) { WorldGeneration = gen });
                snapshot[aliasLeaf] = coerced;
            }

            _bus.Publish(new PropertyValueChanged(endpoint.AliasEntity, endpoint.AliasComponent, timestamp,
                new CompoundLeafSnapshot(snapshot)) { WorldGeneration = gen });
            _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, endpoint.AliasComponent, timestamp)
                { WorldGeneration = gen });
            return;
        }

        // Scalar endpoint.
        var raw = ReadCell(sourceEntity, _targetComponentId);
        // A scalar endpoint always reads the source's target component, regardless of the alias
        // component id.
        var value = CoerceForAlias(endpoint.AliasEntity, endpoint.AliasComponent, raw);
        WriteCell(endpoint.AliasEntity, endpoint.AliasComponent, value);
        _bus.Publish(new PropertyValueChanged(endpoint.AliasEntity, endpoint.AliasComponent, timestamp, value) { WorldGeneration = gen });
        _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, endpoint.AliasComponent, timestamp) { WorldGeneration = gen });
    }

    /// <summary>
    /// Advances the watermark on every alias leaf (for compound endpoints) and on the alias component, without touching values.
    /// </summary>
    private void RelayWatermark(AliasEndpoint endpoint, long timestamp)
    {
        long gen = _world.Generation;
        if (endpoint.IsCompound)
        {
            foreach (var (_, aliasLeaf) in endpoint.LeafRemap)
                _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, aliasLeaf, timestamp)
                    { WorldGeneration = gen });
            _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, endpoint.AliasComponent, timestamp)
                { WorldGeneration = gen });
            return;
        }

        // Only watermarks are published here. No cell is read or written, so alias values stay as
        // they are.
        _bus.Publish(new PropertyWatermarkAdvanced(endpoint.AliasEntity, endpoint.AliasComponent, timestamp) { WorldGeneration = gen });
    }

    private object? ReadCell(int entityId, int componentId)
    {
        // An entity id outside 0 to EntityCount-1 yields null, and so does an archetype without
        // the column. Callers treat both cases as "no value".
        if (entityId < 0 || entityId >= _world.EntityCount) return null;
        var (archetype, row) = _world.GetEntity(entityId);
        return archetype.GetColumnUntyped(componentId)?.GetBoxed(row);
    }

    private object? CoerceForAlias(int aliasEntity, int aliasComponent, object? value)
    {
        // Null values and out-of-range alias entities pass through unchanged, as do columns
        // without an XSD range.
        if (value is null || aliasEntity < 0 || aliasEntity >= _world.EntityCount) return value;
        var xsdRange = _world.TryGetColumnXsdRange(_world.GetEntityArchetype(aliasEntity), aliasComponent);
        if (xsdRange is null) return value;
        // A null coercion result, or a format, cast or overflow failure, falls back to the
        // original value. Any other exception propagates to the caller.
        try { return XsdCoercion.ToColumn(value, xsdRange) ?? value; }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return value; }
    }

    private void WriteCell(int entityId, int componentId, object? value)
    {
        // Unknown entities and missing columns are skipped silently. A failing SetBoxed is only
        // logged at debug, so the caller still publishes the value even though the cell may be
        // stale.
        if (entityId < 0 || entityId >= _world.EntityCount) return;
        var (archetype, row) = _world.GetEntity(entityId);
        var col = archetype.GetColumnUntyped(componentId);
        if (col is null) return;
        try { col.SetBoxed(row, value); }
        catch (Exception ex) { _log.LogDebug(ex, "ReferenceForwarder (targetComp={TargetComp}) failed to write alias push-cache cell comp={Comp} entity={Entity}", _targetComponentId, componentId, entityId); }
    }
}
