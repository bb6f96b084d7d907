using Microsoft.AspNetCore.Http;
using MediatR;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.App.CardMetadata;

/// <summary>
/// Metadata for a set of model cards — authored entity, relationship and
/// property counts plus domain import lists, keyed by domain/library name — so
/// the portal's model card list can fill its
/// "Entities / Relationships / Properties" and imports columns without
/// per-card fan-out.
/// </summary>
public sealed record GetCardMetadataQuery(
    string? Branch,
    string Scope,
    IReadOnlyList<string>? Ids) : IQuery<CardMetadataResponse>;

public sealed record CardMetadataResponse(IReadOnlyList<CardMetadataItem> Cards);

public sealed record CardMetadataItem(
    string Scope,
    string Name,
    /// <summary>null when the counts could not be read.</summary>
    CardCounts? Counts,
    /// <summary>
    /// Imports; null for libraries (no imports concept — the portal
    /// suppresses the column for them).
    /// </summary>
    IReadOnlyList<string>? Libraries);

public sealed record CardCounts(
    int Entities,
    int Relationships,
    int Properties);

/// <summary>
/// Counts the authored registry for each card from its node, relationship,
/// property and function definitions.
/// </summary>
public sealed class GetCardMetadataQueryHandler(ISender sender)
    : IQueryHandler<GetCardMetadataQuery, CardMetadataResponse>
{
    private const string DomainScope = "domain";
    private const string LibraryScope = "library";

    public async Task<Result<CardMetadataResponse>> Handle(
        GetCardMetadataQuery request, CancellationToken ct)
    {
        // A null or blank scope becomes null or empty and so fails this check instead of throwing;
        // matching ignores case and surrounding spaces, so " Domain " is accepted.
        var scope = request.Scope?.Trim().ToLowerInvariant();
        if (scope != DomainScope && scope != LibraryScope)
        {
            return Result.Failure<CardMetadataResponse>(
                Error.EntityInvalidOperation("CardMetadata",
                    $"Unknown scope '{request.Scope}'. Expected '{DomainScope}' or '{LibraryScope}'."));
        }

        // An empty Ids list is treated the same as null, so it expands to every domain or library
        // instead of returning no cards.
        var ids = await ResolveIdsAsync(scope, request.Ids, ct);
        if (ids.IsFailure)
        {
            return Result.Failure<CardMetadataResponse>(ids.Error);
        }

        // All cards are built concurrently through the same sender; the results keep the order of
        // the resolved ids.
        var cards = await Task.WhenAll(
            ids.Value.Select(id => BuildCardAsync(scope, id, request.Branch, ct)));
        return Result.Success(new CardMetadataResponse(cards.ToList()));
    }

    // No explicit ids → all domains/libraries of the scope.
    private async Task<Result<IReadOnlyList<string>>> ResolveIdsAsync(
        string scope, IReadOnlyList<string>? requested, CancellationToken ct)
    {
        // Requested ids are passed through as given, so duplicates yield duplicate cards and
        // unknown names still get a card, with null counts when their reads fail.
        if (requested is { Count: > 0 })
        {
            return Result.Success<IReadOnlyList<string>>(requested);
        }

        if (scope == DomainScope)
        {
            var domains = await sender.Send(
                new Domains.GetAllDomainsQuery(), ct);
            return domains.IsFailure
                ? Result.Failure<IReadOnlyList<string>>(domains.Error)
                : Result.Success<IReadOnlyList<string>>(domains.Value.Select(d => d.Name).ToList());
        }

        var libraries = await sender.Send(new Libraries.GetAllLibrariesQuery(), ct);
        return libraries.IsFailure
            ? Result.Failure<IReadOnlyList<string>>(libraries.Error)
            : Result.Success<IReadOnlyList<string>>(libraries.Value.Select(l => l.Name).ToList());
    }

    private async Task<CardMetadataItem> BuildCardAsync(
        string scope, string id, string? branch, CancellationToken ct)
    {
        // The counts are started before the imports are awaited so both sets of reads overlap.
        var countsTask = TryCountsAsync(scope, id, branch, ct);

        // Imports are domain-only — libraries have no imports concept, so the
        // portal's card-list column for libraries is suppressed.
        IReadOnlyList<string>? libraries = null;
        if (scope == DomainScope)
        {
            var imports = await sender.Send(
                new Domains.Imports.GetDomainImportsQuery(id, branch), ct);
            // A failed imports read gives an empty list instead of null, so a domain card still
            // shows an (empty) imports column; only libraries carry null.
            libraries = imports.IsSuccess ? imports.Value.ToList() : [];
        }

        return new CardMetadataItem(scope, id, await countsTask, libraries);
    }

    /// <summary>
    /// Authored-registry counts for one domain or library; null when the node,
    /// relationship or property definitions can't be read.
    /// </summary>
    private async Task<CardCounts?> TryCountsAsync(
        string scope, string id, string? branch, CancellationToken ct)
    {
        // The four reads start before any is awaited so they run concurrently; each pair differs
        // only in domain or library query type.
        var nodesTask = scope == DomainScope
            ? sender.Send(new GetDomainNodesQuery(id, branch), ct)
            : sender.Send(new V2.Libraries.Nodes.GetLibraryNodesQuery(id, branch), ct);
        var relationshipsTask = scope == DomainScope
            ? sender.Send(new V2.Domains.Relationships.GetDomainRelationshipsQuery(id, branch), ct)
            : sender.Send(new V2.Libraries.Relationships.GetLibraryRelationshipsQuery(id, branch), ct);
        var propertiesTask = scope == DomainScope
            ? sender.Send(new V2.Domains.Properties.GetDomainPropertiesQuery(id, branch), ct)
            : sender.Send(new V2.Libraries.Properties.GetLibraryPropertiesQuery(id, branch), ct);
        var functionsTask = scope == DomainScope
            ? sender.Send(new V2.Domains.Functions.GetDomainFunctionsQuery(id, branch), ct)
            : sender.Send(new V2.Libraries.Functions.GetLibraryFunctionsQuery(id, branch), ct);

        // Awaiting after all four have started keeps them overlapping; an exception from any one
        // propagates out of the card build.
        return Count(
            await nodesTask, await relationshipsTask,
            await propertiesTask, await functionsTask);
    }

    private static CardCounts? Count(
        Result<IEnumerable<Infrastructure.Persistence.Models.NodeDefinition>> nodes,
        Result<IEnumerable<Infrastructure.Persistence.Models.RelationshipDefinition>> relationships,
        Result<IEnumerable<Infrastructure.Persistence.Models.PropertyDefinition>> properties,
        Result<IEnumerable<Infrastructure.Persistence.Models.FunctionDefinition>> functions)
    {
        // A failed node, relationship or property read nulls the whole count instead of reporting
        // partial numbers.
        if (nodes.IsFailure || relationships.IsFailure || properties.IsFailure)
        {
            return null;
        }

        // Functions are optional — a handler failure counts as none.
        var counts = Ontology.AuthoredOntologyCounts.Count(
            nodes.Value, relationships.Value, properties.Value,
            functions.IsSuccess
                ? functions.Value
                : []);
        // Function counts go into the computation but only entity, relationship and property
        // totals reach the card.
        return new CardCounts(counts.EntityTypes, counts.RelationshipTypes, counts.PropertyTypes);
    }
}
