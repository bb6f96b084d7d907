using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Core.Activity;
using Selravo.Core.Logging;
using Selravo.Explorer.Hubs;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

/// <summary>
/// Broadcasts activity events via SignalR to connected clients.
/// </summary>
internal sealed class ExplorerActivityBroadcaster : IActivityBroadcaster
{
    private IHubContext<AppHub, IAppHubClient> _appHub;
    
    private SourceConfigService _configService;
    private readonly ILogger<ExplorerActivityBroadcaster> _logger;

    /// <summary>
    /// Creates a new instance of the ExplorerActivityBroadcaster class.
    /// </summary>
    /// <param name="appHub">Hub context for client notifications.</param>
    /// <param name="configService">Source configuration service used to build the log identity.</param>
    /// <param name="logger">Logger instance.</param>
    public ExplorerActivityBroadcaster(
            IHubContext<AppHub, IAppHubClient> appHub,
            SourceConfigService configService,
            ILogger<ExplorerActivityBroadcaster> logger)
    {
        _appHub = appHub;
        _configService = configService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task BroadcastAsync(ActivityEvent activityEvent, CancellationToken cancellationToken = default)
    {
        // The identity is pushed before sending so the error log below carries the entity's log
        // scope; disposing it on exit removes it.
        var identity = _configService.BuildLogIdentity(activityEvent.Entity.Id, activityEvent.Entity.Name);
        using var _ = LogIdentity.PushOneOff(identity);
        
        try
        {
            // Every connected client gets the event; the token is not passed on, so cancellation
            // does not stop the send.
            await _appHub.Clients.All.ReceiveActivity(activityEvent);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a broken connection never propagates into the
            // code that raised the activity.
            _logger.LogError(ex, "Error broadcasting activity event for entity {EntityId}", activityEvent.Entity.Id);
        }
    }
}
