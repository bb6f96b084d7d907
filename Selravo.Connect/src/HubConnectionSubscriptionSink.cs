/*
 * Forwards subscription rows, status changes and watermarks to Atlas over the SignalR hub
 * connection returned by the accessor at the moment of each call. When there is no connection, or
 * it is not connected, the emit is dropped with a debug log; nothing is queued or retried. Sends
 * are fire-and-forget. Observe attaches a continuation that logs a warning and records a route
 * error only when a send faults. Route activity also records each row push and each Faulted
 * status.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Activity;

namespace Selravo.Connect;

/// <summary>
/// <see cref="ISubscriptionSink"/> adapter that pushes subscription emits back to
/// Atlas over the connector hub connection.
/// </summary>
public sealed class HubConnectionSubscriptionSink : ISubscriptionSink
{
    /// <summary>
    /// May return null, which every emit method treats the same as a disconnected connection.
    /// </summary>
    private readonly Func<HubConnection?> _connectionAccessor;
    private readonly ILogger<HubConnectionSubscriptionSink> _log;
    private readonly RouteActivityStore _routeActivity;

    public HubConnectionSubscriptionSink(
        Func<HubConnection?> connectionAccessor,
        ILogger<HubConnectionSubscriptionSink> log,
        RouteActivityStore routeActivity)
    {
        _connectionAccessor = connectionAccessor;
        _log = log;
        _routeActivity = routeActivity;
    }

    public void OnRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT)
    {
        var conn = _connectionAccessor();
        if (conn is null || conn.State != HubConnectionState.Connected)
        {
            _log.LogDebug("Dropping OnRows emit for subscription {Id} — hub connection not currently connected (state={State}).",
                subscriptionId, conn?.State.ToString() ?? "<null>");
            return;
        }
        // The push is recorded before sending, so a send that later faults counts both as a push
        // and as an error.
        _routeActivity.RecordPush(subscriptionId, rows.RowCount, kind.ToString(), asOfT);
        // Not awaited, so OnRows returns before delivery and any failure surfaces only through
        // Observe.
        var task = conn.SendAsync("PushSubscriptionRows", subscriptionId, rows, kind, asOfT);
        Observe(task, "PushSubscriptionRows", subscriptionId);
    }

    public void OnStatus(Guid subscriptionId, SubscriptionStatus status, string? reason)
    {
        var conn = _connectionAccessor();
        if (conn is null || conn.State != HubConnectionState.Connected)
        {
            _log.LogDebug("Dropping OnStatus emit for subscription {Id} — hub connection not currently connected (state={State}).",
                subscriptionId, conn?.State.ToString() ?? "<null>");
            return;
        }
        // Only Faulted statuses are counted in route activity; every status is still forwarded to
        // Atlas.
        if (status == SubscriptionStatus.Faulted)
        {
            _routeActivity.RecordError(subscriptionId);
        }
        var task = conn.SendAsync("PushSubscriptionStatus", subscriptionId, status, reason);
        Observe(task, "PushSubscriptionStatus", subscriptionId);
    }

    public void OnWatermark(Guid subscriptionId, long watermarkT)
    {
        var conn = _connectionAccessor();
        if (conn is null || conn.State != HubConnectionState.Connected)
        {
            _log.LogDebug("Dropping OnWatermark emit for subscription {Id} — hub connection not currently connected (state={State}).",
                subscriptionId, conn?.State.ToString() ?? "<null>");
            return;
        }
        var task = conn.SendAsync("PushSubscriptionWatermark", subscriptionId, watermarkT);
        Observe(task, "PushSubscriptionWatermark", subscriptionId);
    }

    private void Observe(Task task, string method, Guid subscriptionId)
    {
        // A send that has already completed successfully needs no continuation.
        if (task.IsCompletedSuccessfully) return;
        // OnlyOnFaulted means a cancelled send is neither logged nor counted as an error.
        // ExecuteSynchronously runs the logging on the thread that completes the task.
        task.ContinueWith(t =>
        {
            _log.LogWarning(t.Exception, "SignalR {Method} for subscription {Id} failed; emit was dropped.", method, subscriptionId);
            _routeActivity.RecordError(subscriptionId);
        }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }
}
