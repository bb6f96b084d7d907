/*
 * Declares the records and the async client contract for an OPC UA connection: browsing yields
 * variables, and reads return samples carrying value, status code and UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Connect.OPCFoundation.OpcUa;

public sealed record OpcUaVariable(string NodeId, string Path);

/// <summary>
/// Value is nullable, so consumers must handle a missing value.
/// </summary>
public sealed record OpcUaSample(
    string NodeId,
    object? Value,
    uint StatusCode,
    DateTime TimestampUtc);

public interface IOpcUaClient : IAsyncDisposable
{
    bool IsConnected { get; }

    /// <summary>
    /// This default interface member returns false, so implementations that do not override it
    /// always report that no reconnect is in progress.
    /// </summary>
    bool IsReconnecting => false;

    Task ConnectAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<OpcUaVariable>> BrowseVariablesAsync(int maxDepth, CancellationToken cancellationToken);

    Task<IReadOnlyList<OpcUaSample>> ReadHistoryAsync(
        string nodeId,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken);

    Task<OpcUaSample> ReadCurrentAsync(string nodeId, CancellationToken cancellationToken);

    Task AddMonitoredItemsAsync(IReadOnlyList<string> nodeIds, CancellationToken cancellationToken);

    Task RemoveMonitoredItemsAsync(IReadOnlyList<string> nodeIds, CancellationToken cancellationToken);

    /// <summary>
    /// Samples raised here carry the same shape as those returned by reads.
    /// </summary>
    event Action<OpcUaSample>? ValueChanged;
}
