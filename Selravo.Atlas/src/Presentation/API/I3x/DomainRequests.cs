namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Delete subscriptions bulk request DTO.
/// </summary>
/// <param name="ClientId">Client identifier making the request.</param>
/// <param name="SubscriptionIds">Subscription identifiers to delete.</param>
public sealed record I3xDeleteSubscriptionsRequest(
    string ClientId,
    IReadOnlyList<string> SubscriptionIds);

/// <summary>
/// Register monitored objects request payload.
/// </summary>
/// <param name="ClientId">Client identifier that owns the subscription.</param>
/// <param name="SubscriptionId">Subscription identifier to update.</param>
/// <param name="ElementIds">Element identifiers (RIDs) to register.</param>
/// <param name="MaxDepth">Maximum depth for traversal (default 1).</param>
public sealed record I3xRegisterObjectsRequest(
    string ClientId,
    string SubscriptionId,
    IReadOnlyList<string> ElementIds,
    int MaxDepth = 1);
