using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One decoded data batch for one subscription: the decoded <see cref="Rows"/>, the wire
/// row set they came from (<see cref="Raw"/>), the metadata view the host attached, and the
/// time the bridge emitted it. The target that receives it owns and disposes it.
/// </summary>
public sealed record EgressBatch(EgressSubscription Subscription, EgressRowSet Rows, ValueRowSetDto Raw) : IDisposable
{
    /// <summary>The catalog metadata view of the subscription's world, when the host has one.</summary>
    public IEgressMetadata? Metadata { get; init; }

    /// <summary>When the bridge emitted this batch (UTC).</summary>
    public DateTime EmitTime { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Ends the target's ownership. The batch holds managed arrays only, so there is nothing to
    /// return to a pool; rows must not be referenced afterwards all the same.
    /// </summary>
    public void Dispose()
    {
    }
}
