/*
 * Validates a request to create a named Cypher view in a domain and stores it through IViewStore.
 * The checks run in the order domain, name, Cypher, so only the first failing field is reported as
 * a Validation error. When the store throws DuplicateViewNameException, the handler returns a
 * Conflict error carrying the exception's message.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Views;

public sealed record CreateViewCommand(
        string Domain,
        string Name,
        string Cypher)
    : ICommand<ViewRecord>;

internal sealed class CreateViewCommandHandler
    : ICommandHandler<CreateViewCommand, ViewRecord>
{
    /// <summary>
    /// These limits match those in UpdateViewCommandHandler; the lengths are string.Length counts,
    /// so a 200-character name passes and a 201-character one fails.
    /// </summary>
    private const int MaxNameLength = 200;
    private const int MaxCypherLength = 10_000;

    private readonly IViewStore _store;

    public CreateViewCommandHandler(IViewStore store) => _store = store;

    public async Task<Result<ViewRecord>> Handle(
        CreateViewCommand request,
        CancellationToken ct)
    {
        // A null, empty or whitespace-only domain such as "  " is rejected before any length or
        // store check.
        if (string.IsNullOrWhiteSpace(request.Domain))
            return Result.Failure<ViewRecord>(new Error(
                "View.InvalidDomain",
                "Domain is required.",
                ErrorType.Validation));

        if (string.IsNullOrWhiteSpace(request.Name) ||
            request.Name.Length > MaxNameLength)
            return Result.Failure<ViewRecord>(new Error(
                "View.InvalidName",
                $"Name must be non-empty and at most {MaxNameLength} characters.",
                ErrorType.Validation));

        // The Cypher text is only checked for presence and length here; nothing in this handler
        // parses or runs it.
        if (string.IsNullOrWhiteSpace(request.Cypher) ||
            request.Cypher.Length > MaxCypherLength)
            return Result.Failure<ViewRecord>(new Error(
                "View.InvalidCypher",
                $"Cypher must be non-empty and at most {MaxCypherLength} characters.",
                ErrorType.Validation));

        try
        {
            var record = await _store.CreateAsync(request.Domain, request.Name, request.Cypher, ct);
            return Result.Success(record);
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
