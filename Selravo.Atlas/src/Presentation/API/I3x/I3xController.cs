using System.Collections.Generic;

namespace Selravo.Atlas.Presentation.API.I3x
{
    /// <summary>
    /// Request for related objects. <see cref="RelationshipType"/> filters by relationship type.
    /// </summary>
    /// <param name="ElementIds">Source object identifiers to traverse outward from.</param>
    /// <param name="RelationshipType">
    /// Optional relationship type filter. Defaults to <c>null</c>.
    /// </param>
    /// <param name="IncludeMetadata">
    /// Whether per-relationship metadata is requested. Defaults to <c>false</c>.
    /// </param>
    public sealed record I3xGetRelatedObjectsRequest(
        IReadOnlyList<string> ElementIds,
        string? RelationshipType = null,
        bool IncludeMetadata = false);

    /// <summary>
    /// Request for current object values.
    /// </summary>
    /// <param name="ElementIds">Object identifiers to retrieve values for.</param>
    /// <param name="MaxDepth">Child traversal depth. Defaults to 1.</param>
    public sealed record I3xGetObjectValueRequest(
        IReadOnlyList<string> ElementIds,
        int MaxDepth = 1);

    /// <summary>
    /// Request for object history.
    /// </summary>
    /// <param name="ElementIds">Object identifiers to retrieve history for.</param>
    /// <param name="StartTime">Start timestamp. Optional.</param>
    /// <param name="EndTime">End timestamp. Optional.</param>
    /// <param name="MaxDepth">Child traversal depth. Defaults to 1.</param>
    public sealed record I3xGetObjectHistoryRequest(
        IReadOnlyList<string> ElementIds,
        string? StartTime = null,
        string? EndTime = null,
        int MaxDepth = 1);

    /// <summary>
    /// Request for object types by identifier.
    /// </summary>
    /// <param name="ElementIds">Element types identifiers to query.</param>
    public sealed record I3xGetObjectTypesByIdRequest(IReadOnlyList<string> ElementIds);

    /// <summary>
    /// Request for relationship types by identifier.
    /// </summary>
    /// <param name="ElementIds">Relationship type identifiers to query.</param>
    public sealed record I3xGetRelationshipTypesByIdRequest(IReadOnlyList<string> ElementIds);

    /// <summary>
    /// Request for writing object values.
    /// </summary>
    /// <param name="Updates">List of element/value pairs to write.</param>
    public sealed record I3xUpdateObjectValueRequest(IReadOnlyList<I3xUpdateEntry>? Updates = null);

    /// <summary>
    /// Request for writing object history.
    /// </summary>
    /// <param name="Updates">List of element/value pairs to write.</param>
    public sealed record I3xUpdateObjectHistoryRequest(IReadOnlyList<I3xUpdateEntry>? Updates = null);

    /// <summary>
    /// One element/value pair for a batch update.
    /// </summary>
    /// <param name="ElementId">Element identifier.</param>
    /// <param name="Value">Value payload with quality and timestamp metadata.</param>
    public sealed record I3xUpdateEntry(string ElementId, I3xVqt Value);

    /// <summary>
    /// Request for creating a subscription.
    /// </summary>
    /// <param name="ClientId">Client identifier.</param>
    /// <param name="DisplayName">Optional human-readable subscription name.</param>
    public sealed record I3xCreateSubscriptionRequest(string ClientId, string? DisplayName = null);
}
