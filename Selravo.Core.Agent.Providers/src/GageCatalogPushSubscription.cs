using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// The model catalog's push path (<c>Documentation/model-catalog.md</c> § 9,
/// The Contract § 2.f): dials Pulse's <c>/api/subscribe</c> hub with Pulse's
/// own agent identity, asks for <c>SubscribeGageCatalog</c>, and applies
/// whatever <c>GageCatalogChanged</c> delivers through the exact same apply the
/// boot fetch and the periodic re-pin use. Push is secondary convergence —
/// never the only path (ADR-0034): if Pulse is unreachable here, the last
/// pinned catalog stays in force and the periodic re-pin still runs.
/// Reconnects with exponential backoff and always re-subscribes on
/// reconnect, since Pulse's membership is per-connection (State cannot be
/// consulted by a reconnecting client, so every connection calls
/// SubscribeGageCatalog itself).
/// </summary>
internal sealed class GageCatalogPushSubscription : IAsyncDisposable
{
    /// <summary>
    /// Backoff between subscribe attempts. After the last entry the sequence
    /// holds, so this also bounds how quickly a fresh subscription finds a
    /// Pulse that comes back after a long outage.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
    ];

    private const string Component = "Gage";

    private readonly GageModelRegistry _registry;
    private readonly ILogger _logger;
    private readonly string _hubUrl;
    private readonly HubConnection? _hub;

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private bool _stopRequested;
    private bool _disposed;
    private readonly object _gate = new();

    public GageCatalogPushSubscription(
        string pulseEndpoint,
        IGageTokenProvider tokenProvider,
        GageModelRegistry registry,
        ILogger<GageCatalogPushSubscription> logger)
    {
        _registry = registry;
        _logger = logger;
        _hubUrl = pulseEndpoint.TrimEnd('/') + "/api/subscribe";
        if (!Uri.TryCreate(_hubUrl, UriKind.Absolute, out var hubUri) || string.IsNullOrEmpty(hubUri.Host))
        {
            // No absolute Pulse address to dial (no Pulse:Host configured, or
            // an unparseable one) — there is nothing to build a hub against.
            // Start() no-ops; the per-boot fetch during validation is the
            // only hydration path in this environment. The loud
            // misconfiguration warning still fires from the registry's own
            // validation; this message just makes the lost push path visible.
            _hub = null;
            return;
        }

        _hub = new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // The token is requested on each connect and reconnect, so an expired token is
                // replaced without rebuilding the hub.
                options.AccessTokenProvider = async () =>
                    await tokenProvider.GetTokenAsync();
            })
            .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)])
            .Build();

        // Pushes go to the same registry apply as the boot fetch, so both paths keep one pinning
        // rule.
        _hub.On<GageModelCatalog>("GageCatalogChanged", OnCatalogChangedAsync);
        _hub.Reconnected += OnReconnectedAsync;
        _hub.Closed += OnClosedAsync;
    }

    /// <summary>Exposed for the test to observe the connection's own state machine.</summary>
    public HubConnectionState State => _hub?.State ?? HubConnectionState.Disconnected;

    /// <summary>Starts the subscription. The first subscribe retries on its own schedule until Pulse is reachable or <see cref="StopAsync"/> is called.</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        if (_hub is null)
        {
            _logger.LogWarning("{Component} catalog push is off: '{HubUrl}' is not an absolute Pulse address, so no hub subscription can be made. Set Pulse:Host/Port/UseTls; the periodic re-pin still runs.", Component, _hubUrl);
            return Task.CompletedTask;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            // Clearing the flag lets a start after a stop bring the subscription back.
            _stopRequested = false;
            EnsureLoopRunning();
        }

        return Task.CompletedTask;
    }

    /// <summary>Ends the subscription and waits (bounded by <paramref name="ct"/>) for the connection to close. A no-op when <see cref="StartAsync"/> was never called.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_hub is null)
        {
            return;
        }

        Task? loop;
        lock (_gate)
        {
            _stopRequested = true;
            _loopCts?.Cancel();
            loop = _loopTask;
        }

        try
        {
            // Stopping a hub that is already disconnected is skipped to avoid a needless call.
            if (_hub.State != HubConnectionState.Disconnected)
            {
                await _hub.StopAsync(ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "{Component} catalog push connection did not stop cleanly.", Component);
        }

        if (loop is not null)
        {
            try
            {
                await loop;
            }
            catch (OperationCanceledException)
            {
                // The loop cancels its own delay on stop; not an error.
            }
        }
    }

    /// <summary>Disposes the hub connection for real. Idempotent.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting stop as well as disposed keeps OnClosedAsync from restarting the loop during
            // teardown.
            _disposed = true;
            _stopRequested = true;
            _loopCts?.Cancel();
        }

        if (_hub is not null)
        {
            try
            {
                await _hub.DisposeAsync();
            }
            catch
            {
                // Best-effort on the way out; nothing else is running with
                // this subscription to be torn down anyway.
            }
        }

        // Disposed after the hub so the loop's token is not freed while the hub's shutdown may
        // still observe it.
        _loopCts?.Dispose();
    }

    private void EnsureLoopRunning()
    {
        // Caller holds _gate.
        if (_loopTask is not null && !_loopTask.IsCompleted)
        {
            return;
        }

        // The previous source belongs to a finished loop, so it can be disposed before being
        // replaced.
        _loopCts?.Dispose();
        _loopCts = new CancellationTokenSource();
        _loopTask = RunAsync(_loopCts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The hub may already be connected when a reconnect is underway, so only a
                // disconnected hub is started before subscribing.
                if (_hub!.State == HubConnectionState.Disconnected)
                {
                    await _hub.StartAsync(ct);
                }

                await _hub.InvokeAsync("SubscribeGageCatalog", ct);
                _logger.LogInformation("{Component} subscribed to Pulse's model catalog push at {HubUrl}; catalog changes now arrive as they happen.", Component, _hubUrl);
                // Success ends the loop; later drops are handled by automatic reconnect or
                // OnClosedAsync.
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Delays climb then hold at the last entry, e.g. the 9th and later failures all
                // wait 10 minutes.
                var delay = RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
                attempt++;
                _logger.LogWarning("{Component} could not subscribe to Pulse's model catalog push at {HubUrl} ({Reason}). The last pinned catalog stays in place and the periodic re-pin still runs; retrying in {Delay}.", Component, _hubUrl, ex.Message, delay);

                // The connection is stopped before waiting so the next attempt starts from
                // Disconnected rather than a half-open state.
                await TryStopConnectionAsync();

                try
                {
                    await Task.Delay(delay, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private async Task OnCatalogChangedAsync(GageModelCatalog catalog)
    {
        try
        {
            // Failures are caught here so a bad payload never tears down the hub connection.
            await _registry.ApplyAsync(catalog, $"Pulse push ({_hubUrl})");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} could not apply the model catalog Pulse pushed; the prior pinned state stands.", Component);
        }
    }

    private async Task OnReconnectedAsync(string? connectionId)
    {
        // The membership is per-connection: the new connection id knows
        // nothing about the one that hosted our subscription, so every
        // reconnect re-subscribes exactly once.
        try
        {
            await _hub!.InvokeAsync("SubscribeGageCatalog");
            _logger.LogInformation("{Component} reconnected to Pulse's model catalog push at {HubUrl} and re-synced the catalog.", Component, _hubUrl);
        }
        catch (Exception ex)
        {
            // The connection is up but the re-subscribe failed — nothing more
            // will deliver pushes on it until the next reconnect. Reuse the
            // loop's own retry path rather than growing a second one.
            _logger.LogWarning("{Component} reconnected to Pulse at {HubUrl} but could not re-subscribe to the model catalog push ({Reason}); reconnecting.", Component, _hubUrl, ex.Message);
            // Run off the callback so the stop does not wait on the reconnect handler that is
            // calling it; the resulting close restarts the retry loop.
            _ = Task.Run(TryStopConnectionAsync);
        }
    }

    private Task OnClosedAsync(Exception? error)
    {
        lock (_gate)
        {
            // Closes caused by our own stop or dispose must not restart the loop.
            if (_disposed || _stopRequested)
            {
                return Task.CompletedTask;
            }

            if (error is not null)
            {
                _logger.LogWarning("{Component} connection to Pulse's model catalog push at {HubUrl} closed ({Reason}); reconnecting in the background.", Component, _hubUrl, error.Message);
            }

            // The loop's own attempts outlast WithAutomaticReconnect's
            // bounded schedule, so start it whenever no one else is already
            // driving a reconnect.
            EnsureLoopRunning();
        }

        return Task.CompletedTask;
    }

    private async Task TryStopConnectionAsync()
    {
        try
        {
            if (_hub!.State != HubConnectionState.Disconnected)
            {
                await _hub.StopAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Component} catalog push connection did not stop cleanly.", Component);
        }
    }
}
