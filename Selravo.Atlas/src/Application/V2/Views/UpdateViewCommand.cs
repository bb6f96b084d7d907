/*
 * Applies a partial update to a stored view: Name and Cypher are both optional. Each supplied
 * value must pass the same blank and length checks as on creation. The store then applies the
 * update and returns the changed record, or null for an unknown id. A DuplicateViewNameException
 * from the store becomes a Conflict error.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

public record UpdateViewCommand(
        Guid Id,
        string? Name,
        string? Cypher)
    : ICommand<ViewRecord>;

internal sealed class UpdateViewCommandHandler
    : ICommandHandler<UpdateViewCommand, ViewRecord>
{
    private const int MaxNameLength = 200;
    private const int MaxCypherLength = 10_000;

    private readonly IViewStore _store;

    public UpdateViewCommandHandler(IViewStore store) => _store = store;

    public async Task<Result<ViewRecord>> Handle(
        UpdateViewCommand request,
        CancellationToken ct)
    {
        // A null Name skips this check and is passed to the store as null, while an empty or "   "
        // value is rejected, so null and blank are handled differently.
        if (request.Name is not null &&
            (string.IsNullOrWhiteSpace(request.Name) ||
             request.Name.Length > MaxNameLength))
            return Result.Failure<ViewRecord>(new Error(
                "View.InvalidName",
                $"Name must be non-empty and at most {MaxNameLength} characters.",
                ErrorType.Validation));

        if (request.Cypher is not null &&
            (string.IsNullOrWhiteSpace(request.Cypher) ||
             request.Cypher.Length > MaxCypherLength))
            return Result.Failure<ViewRecord>(new Error(
                "View.InvalidCypher",
                $"Cypher must be non-empty and at most {MaxCypherLength} characters.",
                ErrorType.Validation));

        try
        {
            // UpdateAsync receives the nullable fields unchanged; a null record from it is
            // reported as EntityNotFound for the id.
            var record = await _store.UpdateAsync(request.Id, request.Name, request.Cypher, ct);
            return record is not null
                ? Result.Success(record)
                : Result.Failure<ViewRecord>(
                    Error.EntityNotFound("View", request.Id.ToString()));
        }
        catch (DuplicateViewNameException dup)
        {
            return Result.Failure<ViewRecord>(new Error(
                "View.DuplicateName",
                dup.Message,
                ErrorType.Conflict));
        }
    }
}
