/*
 * Deletes a view by id through IViewStore and turns the store's boolean reply into a result.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

public record DeleteViewCommand(Guid Id) : ICommand<Unit>;

internal sealed class DeleteViewCommandHandler
    : ICommandHandler<DeleteViewCommand, Unit>
{
    private readonly IViewStore _store;

    public DeleteViewCommandHandler(IViewStore store) => _store = store;

    public async Task<Result<Unit>> Handle(
        DeleteViewCommand request,
        CancellationToken ct)
    {
        var deleted = await _store.DeleteAsync(request.Id, ct);
        // A false reply, meaning nothing was deleted for this id, becomes an EntityNotFound error
        // that names the id instead of a silent success.
        return deleted
            ? Result.Success(Unit.Value)
            : Result.Failure<Unit>(Error.EntityNotFound("View", request.Id.ToString()));
    }
}
