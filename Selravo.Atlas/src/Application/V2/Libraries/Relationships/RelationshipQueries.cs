/*
 * Answers read-only queries for relationship definitions in one library and branch. Each handler
 * passes a lambda to the orchestrator's library read, which hands it a persistence object, and
 * returns the orchestrator's result unchanged. The list handler takes every relationship from the
 * ontology, while the single-item handler builds a URI from the library and name and looks that
 * up.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Relationships;

/// <summary>
/// Query all relationship definitions in a library.
/// </summary>
public record GetLibraryRelationshipsQuery(string Library, string Branch) : IQuery<IEnumerable<RelationshipDefinition>>;

internal sealed class GetLibraryRelationshipsQueryHandler : IQueryHandler<GetLibraryRelationshipsQuery, IEnumerable<RelationshipDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryRelationshipsQueryHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public async Task<Result<IEnumerable<RelationshipDefinition>>> Handle(GetLibraryRelationshipsQuery request, CancellationToken ct)
    {
        // The lambda runs inside the orchestrator's read for the requested library and branch, and
        // any failure the orchestrator reports reaches the caller as-is.
        var result = await _orchestrator.ExecuteLibraryReadAsync(
            request.Library,
            request.Branch,
            persistence =>
            {
                // No filtering happens here: whatever GetRelationships returns, including an empty
                // collection, is wrapped as a success.
                var relationships = persistence.Ontology.GetRelationships();
                return Result.Success(relationships);
            },
            ct);

        return result;
    }
}

/// <summary>
/// Get a single relationship definition.
/// </summary>
public record GetLibraryRelationshipQuery(string Library, string Branch, string Name) : IQuery<RelationshipDefinition>;

internal sealed class GetLibraryRelationshipQueryHandler : IQueryHandler<GetLibraryRelationshipQuery, RelationshipDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryRelationshipQueryHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public async Task<Result<RelationshipDefinition>> Handle(GetLibraryRelationshipQuery request, CancellationToken ct)
    {
        var result = await _orchestrator.ExecuteLibraryReadAsync(
            request.Library,
            request.Branch,
            persistence =>
            {
                // The lookup key is a URI built from the library and the plain name, so callers
                // pass a bare name rather than a full URI.
                var relationshipUri = UrnHelper.BuildUri(request.Library, request.Name);
                var relationship = persistence.Ontology.GetRelationship(relationshipUri);
                // A missing relationship becomes an EntityNotFound failure that quotes the
                // requested name, not the built URI.
                return relationship is null
                    ? Result.Failure<RelationshipDefinition>(Error.EntityNotFound("Relationship", request.Name))
                    : Result.Success(relationship);
            },
            ct);

        return result;
    }
}
