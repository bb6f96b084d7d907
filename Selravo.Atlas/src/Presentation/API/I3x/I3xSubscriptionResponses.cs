namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Subscription creation/deletion result envelope.
/// </summary>
/// <param name="ClientId">Client identifier for the subscription.</param>
/// <param name="SubscriptionId">Created or deleted subscription identifier.</param>
/// <param name="DisplayName">Display name for the subscription.</param>
public sealed record I3xSubscriptionResult(
    string ClientId,
    string SubscriptionId,
    string DisplayName);

/// <summary>
/// Request DTO for listing subscriptions.
/// </summary>
/// <param name="ClientId">Client identifier making the request.</param>
/// <param name="SubscriptionIds">Optional subscription identifiers to filter by.</param>
public sealed record I3xListSubscriptionsRequest(
    string ClientId,
    IReadOnlyList<string> SubscriptionIds);

/// <summary>
/// Subscription detail envelope.
/// </summary>
/// <param name="SubscriptionId">Subscription identifier.</param>
/// <param name="DisplayName">Display name for the subscription.</param>
/// <param name="MonitoredObjects">Monitored objects for this subscription.</param>
public sealed record I3xSubscriptionDetail(
    string SubscriptionId,
    string DisplayName,
    IReadOnlyList<I3xMonitoredObject> MonitoredObjects);

/// <summary>
/// Monitored objects payload value.
/// </summary>
/// <param name="ElementId">Element identifier (RID).</param>
/// <param name="MaxDepth">Maximum depth for traversal (default 1).</param>
public sealed record I3xMonitoredObject(
    string ElementId,
    int MaxDepth = 1);

/// <summary>
/// Bulk subscription response item wrapper.
/// </summary>
/// <typeparam name="T">Payload type for the response item.</typeparam>
/// <param name="Success">Indicates whether the item succeeded.</param>
/// <param name="SubscriptionId">Subscription identifier.</param>
/// <param name="Result">Successful result payload.</param>
/// <param name="Error">Error detail for failures.</param>
public sealed record I3xSubscriptionBulkItem<T>(
    bool Success,
    string SubscriptionId,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)] T? Result,
    I3xErrorDetail? Error);

/// <summary>
/// Bulk subscription response envelope wrapper.
/// </summary>
/// <typeparam name="T">Payload type for response entries.</typeparam>
/// <param name="Success">Overall success flag.</param>
/// <param name="Results">Per-subscription result entries.</param>
public sealed record I3xSubscriptionBulkResult<T>(
    bool Success,
    IReadOnlyList<I3xSubscriptionBulkItem<T>> Results);
