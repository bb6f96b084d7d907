/*
 * Reports the current values of one instance's properties from the compiled world held in the
 * world cache. It fails with a conflict when the branch has no compiled world for the domain, and
 * with not-found when the element id maps to no entity. It then walks the entity's archetype
 * columns. A plain scalar column yields one record, and a compound property yields one record read
 * from its Value leaf. Each value is coerced by its XSD range and tagged with a quality string.
 * Timestamps come from the compound's time-axis leaf or from the change bus diagnostics.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

internal sealed class GetInstanceValuesQueryHandler
    : IQueryHandler<GetInstanceValuesQuery, InstanceValuesResponse>
{
    private readonly IWorldCache _worldCache;
    /// <summary>
    /// Optional; without a bus ReadWriteTime always returns null, so scalar records and compounds
    /// lacking a time axis get no timestamp.
    /// </summary>
    private readonly IPropertyChangeBus? _bus;

    public GetInstanceValuesQueryHandler(IWorldCache worldCache, IPropertyChangeBus? bus = null)
    {
        _worldCache = worldCache;
        _bus = bus;
    }

    public Task<Result<InstanceValuesResponse>> Handle(GetInstanceValuesQuery request, CancellationToken ct)
    {
        var cached = _worldCache.Get(request.Branch, request.Domain);
        if (cached is null)
            return Task.FromResult(Result.Failure<InstanceValuesResponse>(new Error(
                "Query.NotCompiled",
                $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled.",
                ErrorType.Conflict)));

        var world = cached.World;

        if (!world.UriToEntityIndex.TryGetValue(request.ElementId, out var entityId))
            return Task.FromResult(Result.Failure<InstanceValuesResponse>(new Error(
                "Instance.NotFound",
                $"Instance '{request.ElementId}' was not found in the compiled world for domain '{request.Domain}'.",
                ErrorType.NotFound)));

        // The archetype holds the entity's columns, and row is the entity's index into each of
        // them.
        var (archetype, row) = world.GetEntity(entityId);

        var results = new List<PropertyValueRecord>(archetype.ComponentIds.Length);
        // Avoid duplicate records for the same compound property.
        var seenComps = new HashSet<int>();

        for (var i = 0; i < archetype.ComponentIds.Length; i++)
        {
            var compId = archetype.ComponentIds[i];
            var propName = world.Components.GetName(compId);

            // Skip hidden / system columns (names start with '@').
            if (propName.StartsWith('@'))
                continue;

            // For a compound with Value and Quality leaves, both leaf component ids appear in this
            // loop, but only the Value leaf produces a record, named after the compound.
            if (world.TryGetCompoundLeafBinding(archetype, compId, out var binding, out var fieldName))
            {
                // Only emit one record per compound, for the "Value" axis leaf.
                if (fieldName != "Value") continue;

                var compoundCompId = binding.CompoundComponentId;
                if (!seenComps.Add(compoundCompId)) continue;

                var compoundName = world.Components.GetName(compoundCompId);

                // Read the "Value" leaf column directly.
                var valueColumn = archetype.GetColumnUntyped(compId);
                // Unlike the scalar branch, a missing Value column still emits a record, with a
                // null raw value.
                var rawValue = valueColumn?.GetBoxed(row);

                // Determine XSD range for coercion from the compound type descriptor.
                var compoundType = world.GetCompoundPropertyType(archetype, compoundCompId);
                // Stays null when the compound type is unknown or has no Value field, so coercion
                // runs without a range.
                string? xsdRange = compoundType is not null
                    && compoundType.FieldIndex.TryGetValue("Value", out var valueFieldIdx)
                    ? compoundType.Fields[valueFieldIdx].TypeUri
                    : null;

                var coerced = XsdCoercion.FromColumn(rawValue, xsdRange);
                var (sourceTimestamp, sourceQuality) = ReadSourceReading(
                    world, archetype, row, entityId, compId, binding);
                results.Add(new PropertyValueRecord(
                    compoundName,
                    coerced,
                    DeriveQuality(coerced),
                    sourceTimestamp,
                    sourceQuality));
            }
            else
            {
                // Flat scalar column.
                var col = archetype.GetColumnUntyped(compId);
                // A scalar component with no column on this archetype is left out of the response
                // entirely.
                if (col is null) continue;

                var xsdRange = world.TryGetScalarPropertyRange(archetype, compId);
                var rawValue = col.GetBoxed(row);
                var coerced = XsdCoercion.FromColumn(rawValue, xsdRange);
                results.Add(new PropertyValueRecord(
                    propName,
                    coerced,
                    DeriveQuality(coerced),
                    ReadWriteTime(world, entityId, compId),
                    null));
            }
        }

        return Task.FromResult(Result.Success(new InstanceValuesResponse(results)));
    }

    /// <summary>
    /// Quality depends only on whether the coerced value is null.
    /// </summary>
    private static string DeriveQuality(object? value)
        => value is null ? "GoodNoData" : "Good";

    /// <summary>
    /// Takes the reading's timestamp from the compound's time-axis leaf when its descriptor names
    /// one, and otherwise from the bus write time. With no timestamp the quality is dropped too;
    /// otherwise quality comes from the Quality leaf or defaults to 192.
    /// </summary>
    private (DateTimeOffset? SourceTimestamp, int? Quality) ReadSourceReading(
        World world,
        Archetype archetype,
        int row,
        int entityId,
        int valueCompId,
        CompoundPropertyBinding binding)
    {
        DateTimeOffset? sourceTimestamp;
        var timeAxisFieldName = binding.Descriptor.TimeAxisFieldName;
        if (timeAxisFieldName is not null)
        {
            // Only a positive long in the time-axis column counts; any other value, or a missing
            // column, gives a null timestamp.
            sourceTimestamp = binding.LeafPathToCompId.TryGetValue(timeAxisFieldName, out var timeCompId)
                && archetype.GetColumnUntyped(timeCompId)?.GetBoxed(row) is long ticks and > 0
                    ? new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc))
                    : null;
        }
        else
        {
            sourceTimestamp = ReadWriteTime(world, entityId, valueCompId);
        }

        if (sourceTimestamp is null)
            return (null, null);

        var qualityValue = binding.LeafPathToCompId.TryGetValue("Quality", out var qualityCompId)
            ? archetype.GetColumnUntyped(qualityCompId)?.GetBoxed(row)
            : null;
        var quality = qualityValue is null ? 192 : Convert.ToInt32(qualityValue);
        return (sourceTimestamp, quality);
    }

    private DateTimeOffset? ReadWriteTime(World world, int entityId, int componentId)
    {
        // Diagnostics from a different world generation are ignored. So are tick counts of zero or
        // less, and counts past DateTime.MaxValue, which the DateTime constructor would reject.
        var diag = _bus?.GetDiagnostics(entityId, componentId);
        if (diag is null
            || diag.WorldGeneration != world.Generation
            || diag.LastValueEmitT <= 0
            || diag.LastValueEmitT > DateTime.MaxValue.Ticks)
            return null;

        return new DateTimeOffset(new DateTime(diag.LastValueEmitT, DateTimeKind.Utc));
    }
}
