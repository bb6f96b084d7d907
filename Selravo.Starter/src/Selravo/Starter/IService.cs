/*
 * Contract for process supervision: snapshots and summaries of supervised services, lookup by id,
 * activation toggling and restarts that return Results, and an initialization marker.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Application.Processes;

namespace Selravo.Starter;

public interface IService
{
    IReadOnlyList<SupervisedService> GetProcessSnapshot();
    IReadOnlyList<ProcessSummary> GetProcessSummaries();
    Task<Result> SetProcessActiveAsync(string id, bool active, CancellationToken cancellationToken = default);
    Task<Result> RestartProcessAsync(string id, CancellationToken cancellationToken = default);
    void MarkAsInitialized();
    SupervisedService? FindService(string id);
}
