/*
 * Builds a time-windowed history for one instance of a compiled domain. It first finds the cached
 * compiled world for the branch and domain, then maps the element id to an entity index. For each
 * unit that has an axis field, it sends a bounded range request with an inclusive start/end
 * predicate. Any residual that was not pushed down is filtered in-process, and each point becomes
 * a sample keyed by its axis timestamp. Constants are read once at the window's end ticks.
 */
using System.Runtime.CompilerServices;
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Presentation.Hubs;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// One sampled point of an instance's axis-bearing property, delivered in the
/// <see cref="InstanceHistoryResponse"/> response body.
/// </summary>
public sealed record PropertyHistorySample(object? Value, int QualityOpc, DateTime TimestampUtc);

internal sealed class GetInstanceHistoryQueryHandler : IQueryHandler<GetInstanceHistoryQuery, InstanceHistoryResponse>
{
    private readonly IWorldCache _worldCache;
    private readonly IPropertyRetrievalServiceFactory _retrievalFactory;

    public GetInstanceHistoryQueryHandler(
        IWorldCache worldCache,
        IPropertyRetrievalServiceFactory retrievalFactory)
    {
        _worldCache = worldCache;
        _retrievalFactory = retrievalFactory;
    }

    public async Task<Result<InstanceHistoryResponse>> Handle(GetInstanceHistoryQuery request, CancellationToken ct)
    {
        // Per-view windowing: each axis property filtered to [start,end].
        var cached = _worldCache.Get(request.Branch, request.Domain);
        // A missing compiled world is reported as a Failure-type error rather than NotFound,
        // because the domain itself is unavailable.
        if (cached is null)
            return Result.Failure<InstanceHistoryResponse>(new Error(
                "Query.NotCompiled", $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled.", ErrorType.Failure));

        var world = cached.World;
        // The element id is matched against the world's URI index, so an unknown id returns
        // NotFound before any store read happens.
        if (!world.UriToEntityIndex.TryGetValue(request.ElementId, out var instanceEntityIndex))
            return Result.Failure<InstanceHistoryResponse>(new Error(
                "Instance.NotFound", $"Instance '{request.ElementId}' was not found in the compiled world for domain '{request.Domain}'.", ErrorType.NotFound));

        // The first tuple item is the archetype, which decides which units and constants the
        // instance exposes.
        var archetype = world.GetEntity(instanceEntityIndex).Item1;
        var (units, constants) = InstanceProjection.EnumerateUnits(world, archetype);
        var retrieval = _retrievalFactory.Create(world, cached.FunctionRegistry);

        // Axis-bearing properties ⇒ current store-time history: `WHERE axis>=start AND axis<=end`,
        // via the bounded retrieval path. A nested axis
        // (`payload.receivedAt`) carries its parent compound so the read resolves
        // it in-process against the returned payload.
        var series = new List<PropertyHistorySeries>(units.Count);
        foreach (var unit in units)
        {
            // Units without an axis field produce no series at all, not even an empty one.
            if (unit.AxisField is null)
                continue;

            var pushdownRequest = WindowRequest(unit.AxisField, request.StartTicks, request.EndTicks);
            var range = await retrieval.ResolveRangeAsync(instanceEntityIndex, unit.ParentCompId, pushdownRequest, ct);
            // The residual is the part of the request the store did not apply. When it is
            // non-empty, its predicate, sort, limit and skip are applied here over the returned
            // values.
            var points = range.Residual.IsEmpty
                ? range.Values
                : PushdownEvaluator.Apply(range.Values, range.Residual.Predicate, range.Residual.SortKeys, range.Residual.Limit, range.Residual.Skip);

            var samples = new List<PropertyHistorySample>(points.Count);
            foreach (var point in points)
            {
                // Points whose axis timestamp cannot be read are dropped rather than failing the
                // whole query.
                if (!RangeRetrievalResult.TryGetTimestampTicks(point, unit.AxisField, out var axisTicks))
                    continue;
                var q = point.GetField("Quality");
                // An int is used as is and a missing quality becomes 192. Other values go through
                // Convert.ToInt32, so a long 64 or a string "64" both give 64, and an
                // unconvertible value throws.
                var qualityOpc = q is int i ? i : q is null ? 192 : Convert.ToInt32(q);
                // The sample time comes from the axis ticks and is marked UTC. A null Value passes
                // through unchanged.
                samples.Add(new PropertyHistorySample(point.GetField("Value"), qualityOpc, new DateTime(axisTicks, DateTimeKind.Utc)));
            }
            // A series is added even when every point was filtered out, giving an empty sample
            // list.
            series.Add(new PropertyHistorySeries(unit.ParentUri, samples));
        }

        var constantList = new List<PropertyHistoryConstant>(constants.Count);
        foreach (var constant in constants)
        {
            // Constants are read as of EndTicks, the window's end, and a null result is labelled
            // GoodNoData.
            var value = await retrieval.ResolveAtAsync(instanceEntityIndex, constant.CompId, request.EndTicks, ct);
            constantList.Add(new PropertyHistoryConstant(constant.Uri, value, value is null ? "GoodNoData" : "Good"));
        }

        return Result.Success(new InstanceHistoryResponse(series, constantList));
    }

    /// <summary>
    /// Range pushdown for one axis property over the inclusive <c>[from,to]</c> ticks,
    /// emitted as the open predicate object model.
    /// </summary>
    private static PushdownRequest WindowRequest(string axisField, long fromTicks, long toTicks)
    {
        // The axis name becomes a single path element and is not split on dots.
        FieldRefExpr axis = new(new[] { axisField });
        // Both bounds are inclusive: with from=100 and to=200, points at exactly 100 and 200 are
        // kept.
        AndPredicate range = new(new PushdownPredicate[]
        {
            new ComparePredicate(PushdownCompareOp.Gte, axis, new DateTimeLiteralExpr(fromTicks)),
            new ComparePredicate(PushdownCompareOp.Lte, axis, new DateTimeLiteralExpr(toTicks))
        });
        // No sort keys and null limit and skip mean the window is unbounded in count and left in
        // the order the store returns.
        return new PushdownRequest(range, Array.Empty<PushdownSortKey>(), null, null);
    }
}
