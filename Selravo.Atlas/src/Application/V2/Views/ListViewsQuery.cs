/*
 * Lists the views stored for one domain, after rejecting a missing domain with the same
 * InvalidDomain error that CreateViewCommandHandler uses.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

public record ListViewsQuery(string Domain)
    : IQuery<IReadOnlyList<ViewRecord>>;

internal sealed class ListViewsQueryHandler
    : IQueryHandler<ListViewsQuery, IReadOnlyList<ViewRecord>>
{
    private readonly IViewStore _store;

    public ListViewsQueryHandler(IViewStore store) => _store = store;

    public Task<Result<IReadOnlyList<ViewRecord>>> Handle(
        ListViewsQuery request,
        CancellationToken ct)
    {
        // A null, empty or whitespace-only domain fails here, so the store is never asked to list
        // views for a blank domain.
        if (string.IsNullOrWhiteSpace(request.Domain))
            return Task.FromResult(Result.Failure<IReadOnlyList<ViewRecord>>(
                new Error("View.InvalidDomain", "Domain is required.",
                    ErrorType.Validation)));

        // The store's list is returned as is, so a domain with no views gives a successful result
        // holding whatever the store returns, not an error.
        var views = _store.ListByDomain(request.Domain);
        return Task.FromResult(Result.Success(views));
    }
}
