using System.Text.Json;

using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Event raised when a batch of rows arrives on a subscription.
/// </summary>
public sealed record SubscriptionRowsReceived(
    string ConnectionId,
    Guid SubscriptionId,
    CompoundRowSet Rows,
    EmitKind Kind,
    long AsOfT);

/// <summary>
/// Event raised when a subscription's watermark advances past the
/// last received row.
/// </summary>
public sealed record SubscriptionWatermarkReceived(
    string ConnectionId,
    Guid SubscriptionId,
    long WatermarkT);

/// <summary>
/// Event raised when an agent reports a subscription status change.
/// </summary>
public sealed record SubscriptionStatusReceived(
    string ConnectionId,
    Guid SubscriptionId,
    SubscriptionStatus Status,
    string? Reason);
