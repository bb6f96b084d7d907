/*
 * Describes one hub client bound to a single branch and domain. It exposes SignalR connection
 * state, reconnect and close events, and server streams of value row sets. The four Subscribe
 * methods take either an instance or a type URI, optionally narrowed to one property. Whole-row
 * variants also take an emitFullRow flag, and every variant takes includeWatermarks. The GetRange
 * methods mirror those four scopes over a from and to tick interval, and type descriptions stream
 * separately.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge;

public interface IAtlasClient : IAsyncDisposable
{
    string Branch { get; }
    string Domain { get; }
    /// <summary>
    /// SignalR's state value: Disconnected, Connecting, Connected or Reconnecting.
    /// </summary>
    HubConnectionState State { get; }

    event Func<Exception?, Task>? Reconnecting;
    event Func<string?, Task>? Reconnected;
    event Func<Exception?, Task>? Closed;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyAsync(
        string instanceUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceAsync(
        string instanceUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyOfTypeAsync(
        string typeUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> SubscribeToInstanceOfTypeAsync(
        string typeUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default);

    IAsyncEnumerable<TypeDescriptionDto> SubscribeToTypeDescriptionAsync(string typeUri, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> GetRangeInstancePropertyAsync(
        string instanceUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> GetRangeInstanceAsync(
        string instanceUri, long fromTicks, long toTicks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> GetRangeTypePropertyAsync(
        string typeUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default);

    IAsyncEnumerable<ValueRowSetDto> GetRangeTypeAsync(
        string typeUri, long fromTicks, long toTicks, CancellationToken ct = default);
}
