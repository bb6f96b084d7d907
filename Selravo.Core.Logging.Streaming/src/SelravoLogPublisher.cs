/*
 * Hosted service that forwards each event raised by InMemoryPublishingSink to all SignalR clients.
 * StartAsync subscribes a stored handler and StopAsync unsubscribes it. Each event is mapped with
 * the identity keys and sent without waiting for delivery.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Selravo.Core.Logging.Sinks;

namespace Selravo.Core.Logging.Streaming;

public sealed class SelravoLogPublisher(
    IHubContext<SelravoLogHub, ISelravoLogHubClient> hub,
    ILogger<SelravoLogPublisher> logger,
    SelravoLogIdentityKeys identityKeys)
    : IHostedService
{
    private readonly IHubContext<SelravoLogHub, ISelravoLogHubClient> _hub = hub;
    private readonly ILogger<SelravoLogPublisher> _logger = logger;
    private readonly SelravoLogIdentityKeys _identityKeys = identityKeys;
    private EventHandler<LogEvent>? _handler;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _handler = OnLogEvent;
        InMemoryPublishingSink.Instance.EventLogged += _handler;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The null check makes a second StopAsync, or a stop without a start, do nothing.
        if (_handler != null)
        {
            InMemoryPublishingSink.Instance.EventLogged -= _handler;
            _handler = null;
        }

        return Task.CompletedTask;
    }

    private void OnLogEvent(object? sender, LogEvent logEvent)
    {
        var entry = SelravoLogEntryMapper.From(logEvent, _identityKeys.Keys);
        // The send is not awaited, so the event handler returns at once. The continuation runs
        // only when the send faults, and it logs the exception as a warning.
        _ = _hub.Clients.All.ReceiveLogEntry(entry).ContinueWith(
            t => _logger.LogWarning(t.Exception, "Selravo log push failed"),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
