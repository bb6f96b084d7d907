/*
 * Listens on a TCP port for PostgreSQL wire-protocol clients and gives each accepted socket to a
 * PgConnection, together with the mediator, the logger and a credential check. StartAsync returns
 * at once in every case. When the server is enabled and credentials are set, it binds once; if
 * that fails, it hands binding to a background task that retries after each entry in
 * BindRetryDelays. Whichever task binds then runs the accept loop until the shared cancellation
 * source fires. StopAsync and DisposeAsync cancel that source, stop the listener and await the
 * loop or retry task, but not the per-connection tasks.
 */
using System.Net;
using System.Net.Sockets;
using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Historian.PGWire.Query;

namespace Selravo.Historian.PGWire;

public sealed class PgWireServer : IHostedService, IAsyncDisposable
{
    private readonly ISender _mediator;
    private readonly PgWireOptions _options;
    private readonly ILogger<PgWireServer> _logger;
    /// <summary>
    /// Set only by TryBind, and null after a failed bind, so every later Stop call goes through a
    /// null-conditional.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the accept loop or the retry task so shutdown can await it; it stays null when
    /// StartAsync returned early.
    /// </summary>
    private Task? _acceptLoop;

    public PgWireServer(ISender mediator, IOptions<PgWireOptions> options, ILogger<PgWireServer> logger)
    {
        _mediator = mediator;
        _options = options.Value;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("PGWire server is disabled");
            return Task.CompletedTask;
        }

        // Both early returns leave _cts and _acceptLoop null, and StopAsync and DisposeAsync check
        // for that.
        if (!_options.HasCredentials)
        {
            _logger.LogError(
                "PGWire server is enabled but no credentials are configured, so it will NOT listen on port {Port}. Set PGWire:Username and PGWire:Password in settings.config, or set PGWire:Enabled to false.",
                _options.Port);
            return Task.CompletedTask;
        }

        // Created before binding so the retry task, the accept loop and every connection task
        // observe the same token.
        _cts = new CancellationTokenSource();
        if (TryBind())
        {
            _logger.LogInformation("PGWire server listening on port {Port}", _options.Port);
            // Not awaited, so StartAsync completes while the loop keeps running in the background.
            _acceptLoop = AcceptLoopAsync(_cts.Token);
        }
        else
        {
            // The port may still be held by a previous instance that is releasing it,
            // so retry instead of giving up on the first failure.
            _logger.LogWarning(
                "PGWire could not bind port {Port} (address already in use); retrying for up to {Seconds:0} seconds in case the port is being released...",
                _options.Port,
                BindRetryDelays.Sum(d => d.TotalSeconds));
            _acceptLoop = RetryBindThenAcceptAsync(_cts.Token);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Binds on all interfaces. Only SocketException is treated as a bind failure; any other
    /// exception propagates to the caller.
    /// </summary>
    private bool TryBind()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Any, _options.Port);
            listener.Start();
            _listener = listener;
            return true;
        }
        catch (SocketException)
        {
            _listener = null;
            return false;
        }
    }

    /// <summary>
    /// Each entry is the wait before one more bind attempt. The defaults give five retries after
    /// the first failure, over 1+2+4+8+15 = 30 seconds in total, which is the figure the warning in
    /// StartAsync logs.
    /// </summary>
    internal TimeSpan[] BindRetryDelays { get; set; } =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(15)
    };

    private async Task RetryBindThenAcceptAsync(CancellationToken ct)
    {
        foreach (var delay in BindRetryDelays)
        {
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a wait ends the retry task quietly, without the final error
                // log.
                return;
            }

            if (TryBind())
            {
                // If shutdown began while this attempt was binding, the port is released at once
                // instead of entering the loop.
                if (ct.IsCancellationRequested)
                {
                    _listener?.Stop();
                    return;
                }

                _logger.LogInformation("PGWire server listening on port {Port} (bound after retry)", _options.Port);
                await AcceptLoopAsync(ct).ConfigureAwait(false);
                return;
            }
        }

        // Reached only when every delay has elapsed and every bind attempt failed; the host keeps
        // running without a listener.
        _logger.LogError(
            "PGWire could not bind port {Port}: address already in use - is PostgreSQL or another Historian running on this machine? PGWire is unavailable; the Historian continues without it. Free the port or change PGWire:Port in settings.config, then restart.",
            _options.Port);
    }

    /// <summary>
    /// Cancelling first makes a pending AcceptTcpClientAsync throw OperationCanceledException, so
    /// the loop breaks and the awaited task can complete.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is not null)
        {
            _cts.Cancel();
        }

        _listener?.Stop();

        if (_acceptLoop is not null)
        {
            await _acceptLoop.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Repeats the StopAsync steps, then disposes the token source only after the loop it feeds has
    /// finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            _cts.Cancel();
        }

        _listener?.Stop();

        if (_acceptLoop is not null)
        {
            await _acceptLoop.ConfigureAwait(false);
        }

        _cts?.Dispose();
    }

    /// <summary>
    /// Errors other than cancellation are logged and the loop goes back to accepting, so one failed
    /// accept does not stop the server.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(ct);
                // Fire-and-forget: the loop does not wait for a connection to finish before
                // accepting the next one.
                _ = Task.Run(() => HandleConnectionAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PGWire accept loop error");
            }
        }
    }

    private async Task HandleConnectionAsync(TcpClient client, CancellationToken ct)
    {
        var endpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        _logger.LogDebug("PGWire connection from {Endpoint}", endpoint);
        // The client is disposed when RunAsync ends, whether it returns or throws.
        using (client)
        {
            try
            {
                var connection = new PgConnection(
                    client.GetStream(),
                    _mediator,
                    _logger,
                    ValidateCredentials);
                await connection.RunAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("PGWire connection from {Endpoint} closed with error: {Message}", endpoint, ex.Message);
            }
        }
        _logger.LogDebug("PGWire connection from {Endpoint} closed", endpoint);
    }

    /// <summary>
    /// Passed to each PgConnection as its credential callback, and checked against the configured
    /// options.
    /// </summary>
    private bool ValidateCredentials(string username, string password) =>
        _options.Authenticates(username, password);
}
