/*
 * Reports a status for each configured source by joining its stored record with the plugin runtime
 * state held in memory, and always wraps the list as a success.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourcesStatusQuery : IQuery<IEnumerable<SourceStatus>>;

internal sealed class GetSourcesStatusHandler(SourceConfigService config, PluginRuntimeStore states)
    : IQueryHandler<GetSourcesStatusQuery, IEnumerable<SourceStatus>>
{
    /// <summary>
    /// Records and the snapshot are each read once per request and matched by id. The result has
    /// one status per record, in record order. A record missing from the snapshot sends null
    /// runtime plus its Enabled flag to the mapper. Snapshot entries with no record are dropped.
    /// </summary>
    public Task<Result<IEnumerable<SourceStatus>>> Handle(GetSourcesStatusQuery request, CancellationToken cancellationToken)
        => Task.FromResult<Result<IEnumerable<SourceStatus>>>(
            Result.Success<IEnumerable<SourceStatus>>(BuildStatuses(config.GetSourceRecords(), states.Snapshot())));

    // Joins persisted source records with the in-process runtime snapshot. Pure (no I/O).
    internal static System.Collections.Generic.IReadOnlyList<SourceStatus> BuildStatuses(
        System.Collections.Generic.IReadOnlyList<Migration.Sources.SourceRecordView> records,
        System.Collections.Generic.IReadOnlyDictionary<string, Selravo.Core.Plugins.Abstractions.PluginInstanceRuntime> states)
        => records.Select(r => new SourceStatus(
            r.Id, r.Name, r.Type, r.Enabled,
            Selravo.Core.Plugins.PluginStatusMapper.ToStatus(states.TryGetValue(r.Id, out var rt) ? rt : null, r.Enabled))).ToList();
}
