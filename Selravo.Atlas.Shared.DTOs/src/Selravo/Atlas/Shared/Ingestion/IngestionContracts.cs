/*
 * Defines the MessagePack records exchanged with connectors. A connector advertises its
 * datasources and their parameters, a handshake returns a session Guid, and each subscription
 * request names a binding path and a pushdown request and is answered by an ack with status,
 * residual and optional error. The integer Key attributes fix each property's position in the
 * serialized array, so changing a key breaks peers that use the old layout. A separate struct
 * pairs a subscription Guid with an optional label for logging.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.Shared.Ingestion;

[MessagePackObject]
public sealed record ConnectorAdvertisement(
    [property: Key(0)] string ConnectorId,
    [property: Key(1)] string DisplayName,
    [property: Key(2)] IReadOnlyList<DatasourceDescriptor> Datasources);

[MessagePackObject]
public sealed record HandshakeResponse(
    [property: Key(0)] Guid AtlasSessionId);

/// <summary>
/// The last three properties default to null, so callers may leave them out, while Keys 0 to 3 must
/// always be supplied.
/// </summary>
[MessagePackObject]
public sealed record DatasourceDescriptor(
    [property: Key(0)] string DatasourceId,
    [property: Key(1)] IReadOnlyList<ParameterDescriptor> Parameters,
    [property: Key(2)] IReadOnlyList<string> BindingPaths,
    [property: Key(3)] IReadOnlyList<string> Templates,
    [property: Key(4)] TimeSpan? AllowedLatency = null,
    [property: Key(5)] TimeSpan? HeartbeatInterval = null,
    [property: Key(6)] string? Alias = null);

[MessagePackObject]
public sealed record ParameterDescriptor(
    [property: Key(0)] string Name,
    [property: Key(1)] string Type,
    [property: Key(2)] bool Required);

public readonly struct LoggableSubscriptionId(Guid id, string? label) : IEquatable<LoggableSubscriptionId>
{
    public Guid Id { get; } = id;
    public string? Label { get; } = label;

    /// <summary>
    /// With the label "orders" this yields the Guid followed by " (orders)". Without a label it
    /// yields just the Guid.
    /// </summary>
    public override string ToString() => Label is null
        ? Id.ToString()
        : $"{Id} ({Label})";

    public bool Equals(LoggableSubscriptionId other) =>
        Id.Equals(other.Id) && string.Equals(Label, other.Label, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is LoggableSubscriptionId other && Equals(other);

    /// <summary>
    /// Hashing only Id stays consistent with Equals, because equal values always share an Id. For
    /// example, the same Guid with labels "a" and null compares unequal but hashes alike.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();

    public static bool operator ==(LoggableSubscriptionId left, LoggableSubscriptionId right) => left.Equals(right);
    public static bool operator !=(LoggableSubscriptionId left, LoggableSubscriptionId right) => !left.Equals(right);
}

[MessagePackObject]
public sealed record SubscriptionRequest(
    [property: Key(0)] Guid SubscriptionId,
    [property: Key(1)] string BindingPath,
    [property: Key(2)] PushdownRequest Pushdown,
    [property: Key(3)] string? DiagnosticLabel);

[MessagePackObject]
public sealed record SubscriptionAck(
    [property: Key(0)] Guid SubscriptionId,
    [property: Key(1)] SubscriptionStatus Status,
    [property: Key(2)] PushdownResidual Residual,
    [property: Key(3)] string? Error,
    [property: Key(4)] TimeSpan? AllowedLatency = null);
