/*
 * Request and response records for i3x subscriptions: a client names itself and a subscription to
 * unregister elements, sync from an optional sequence number, or open a stream, and syncs come
 * back as numbered batches of per-element value, quality and timestamp updates.
 */
using System.Collections.Generic;

namespace Selravo.Atlas.Presentation.API.I3x;

public sealed record I3xUnregisterObjectsRequest(
    string ClientId,
    string SubscriptionId,
    IReadOnlyList<string> ElementIds);

public sealed record I3xSyncRequest(
    string ClientId,
    string SubscriptionId,
    long? LastSequenceNumber = null);

public sealed record I3xSyncBatch(
    ulong SequenceNumber,
    IReadOnlyList<I3xSyncUpdate> Updates);

public sealed record I3xSyncUpdate(
    string ElementId,
    object Value,
    string Quality,
    string Timestamp)
{
    /// <summary>
    /// JsonIgnoreCondition.Never makes System.Text.Json always write Value, even when null,
    /// overriding any serializer-wide ignore-null setting.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public object Value { get; init; } = Value;
}

public sealed record I3xStreamRequest(
    string ClientId,
    string SubscriptionId);
