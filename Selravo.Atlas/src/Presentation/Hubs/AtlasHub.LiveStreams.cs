using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Atlas SignalR hub: streams value row-sets for the pinned schema/instance,
/// bounded by the client-requested <c>fromTicks</c>/<c>toTicks</c> envelope
/// and cancelled through the caller's CancellationToken.
/// </summary>
public sealed partial class AtlasHub : Hub
{
    /// <summary>
    /// Streams typed value row-sets for one instantiation unit (carrier x
    /// property).
    /// </summary>
    public async IAsyncEnumerable<ValueRowSetDto> StreamLive(string instanceUri, string propertyUri, long fromTicks = 0, long toTicks = long.MaxValue, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(instanceUri);
        ArgumentNullException.ThrowIfNull(propertyUri);
        // The schema and instance come from the connection's pinned pair, not from the client
        // arguments, so every URI is resolved against that pair.
        var (schema, instance) = Pinned();

        // A failed resolution is raised as a HubException so its message reaches the client; other
        // exception types would be reported without detail.
        var resolution = _resolver.ResolveInstanceProperty(schema, instance, instanceUri, propertyUri)
            ?? throw new HubException($"Could not resolve ({schema}/{instance}, {instanceUri}, {propertyUri}).");
        var world = resolution.Cached.World;
        // The retrieval is built per call from the resolved world and its function registry, so it
        // always matches the world the ids were resolved in.
        var retrieval = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        // Rows are forwarded one by one as they arrive; cancelling ct stops the enumeration
        // between rows. The defaults 0 and long.MaxValue request the whole range.
        await foreach (var row in StreamRange(
                           retrieval, world, resolution.EntityId, resolution.ComponentId, propertyUri,
                           fromTicks, toTicks, ct))
            yield return row;
    }

    /// <summary>
    /// Streams the typed value row-sets of one type unit
    /// (archetype-carrier x property) across all entities of the archetype.
    /// Nothing is streamed when the archetype has no entities.
    /// </summary>
    public async IAsyncEnumerable<ValueRowSetDto> StreamLiveType(string typeUri, string propertyUri, long fromTicks = 0, long toTicks = long.MaxValue, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(typeUri);
        ArgumentNullException.ThrowIfNull(propertyUri);
        var (schema, instance) = Pinned();

        var resolution = _resolver.ResolveTypeProperty(schema, instance, typeUri, propertyUri)
            ?? throw new HubException($"Could not resolve ({schema}/{instance}, {typeUri}, {propertyUri}).");
        var cached = resolution.Cached;
        var world = cached.World;
        var retrieval = _retrievalFactory.Create(world, cached.FunctionRegistry);

        var entityIds = EntitiesOfArchetype(world, resolution.Archetype.Id);
        // An empty archetype ends the stream before the multi-entity range query is issued, so the
        // client gets a completed stream with no rows rather than an error.
        if (entityIds.Count == 0)
            yield break;

        await foreach (var row in StreamRangeMulti(
                           retrieval, world, entityIds, resolution.ComponentId, propertyUri,
                           fromTicks, toTicks, ct))
            yield return row;
    }

    /// <summary>
    /// Streams the value row-sets for one type's enumerated series and
    /// constant units across all entities of the archetype. Nothing is
    /// streamed when the archetype has no entities.
    /// </summary>
    public async IAsyncEnumerable<ValueRowSetDto> StreamLiveTypeAligned(string typeUri, long fromTicks = 0, long toTicks = long.MaxValue, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(typeUri);
        var (schema, instance) = Pinned();

        var resolution = _resolver.ResolveType(schema, instance, typeUri)
            ?? throw new HubException($"Could not resolve ({schema}/{instance}, {typeUri}).");
        var cached = resolution.Cached;
        var world = cached.World;
        var retrieval = _retrievalFactory.Create(world, cached.FunctionRegistry);

        var entityIds = EntitiesOfArchetype(world, resolution.Archetype.Id);
        // An empty archetype ends the stream before units are enumerated or any range is queried;
        // the client sees an immediately completed stream.
        if (entityIds.Count == 0)
            yield break;

        // Series units and constant units are enumerated separately from the archetype and are
        // both handed to the aligned stream.
        var (units, constantUnits) = InstanceProjection.EnumerateUnits(world, resolution.Archetype);
        await foreach (var row in StreamTypeAligned(retrieval, world, entityIds, units, constantUnits,
                           fromTicks, toTicks, ct))
            yield return row;
    }
}
