/*
 * Looks up a single view by id and returns it, or an EntityNotFound error naming the id when the
 * store returns null.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

public record GetViewQuery(Guid Id) : IQuery<ViewRecord>;

internal sealed class GetViewQueryHandler
    : IQueryHandler<GetViewQuery, ViewRecord>
{
    private readonly IViewStore _store;

    public GetViewQueryHandler(IViewStore store) => _store = store;

    /// <summary>
    /// GetById is synchronous, so the outcome is wrapped in an already completed task, and the
    /// cancellation token is not used.
    /// </summary>
    public Task<Result<ViewRecord>> Handle(GetViewQuery request, CancellationToken ct)
    {
        var record = _store.GetById(request.Id);
        return Task.FromResult(record is not null
            ? Result.Success(record)
            : Result.Failure<ViewRecord>(
                Error.EntityNotFound("View", request.Id.ToString())));
    }
}
