using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.App.CardMetadata;

/// <summary>
/// Asks Atlas for compact card-summary metadata (counts, plus library
/// names) for multiple cards in one shot.
/// </summary>
public sealed record GetCardMetadataQuery(
    string Branch,
    string Scope,
    IReadOnlyList<string> Ids) : IQuery<CardMetadataResponse>;

/// <summary>
/// Holds one item per card, each echoing its scope and id for matching.
/// </summary>
public sealed record CardMetadataResponse(IReadOnlyList<CardMetadataItem> Cards);

/// <summary>
/// Libraries carries names only; counts are grouped separately in CardCounts.
/// </summary>
public sealed record CardMetadataItem(
    string Scope,
    string Id,
    CardCounts Counts,
    IReadOnlyList<string> Libraries);

/// <summary>
/// Counts of types/relationships/properties belonging to a card.
/// </summary>
public sealed record CardCounts(int Types, int Relationships, int Properties);
