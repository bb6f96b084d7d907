using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Selravo.Connect.Plugins;
using System;

namespace Selravo.Connect.Hubs;

/// <summary>
/// Turns config, route, status and Atlas-link events into SignalR broadcasts to every connected UI
/// client.
/// </summary>
public sealed class ConnectorHubService : IHostedService
{
  // Coalesces a burst of status notifications into one broadcast.
  internal static readonly TimeSpan StatusBroadcastDelay = TimeSpan.FromMilliseconds(100);

  private readonly IHubContext<ConnectorHub> _hub;
  private readonly ConfigService _configService;
  private readonly ConnectorSupervisor _pluginManager;
  // Used to map Atlas entities to DTOs for push broadcasts.
  private readonly IServiceProvider? _services;
  // Source of Atlas status changes, which are broadcast to all connected UI clients.
  private readonly ConnectorAtlasLinks? _atlasLinks;
  /// <summary>
  /// 0 means idle and 1 means a broadcast is already scheduled; these fields are only changed with
  /// Interlocked.
  /// </summary>
  private int _atlasBroadcastPending;
  private int _statusBroadcastPending;

  public ConnectorHubService(IHubContext<ConnectorHub> hub, ConfigService configService, ConnectorSupervisor pluginManager, IServiceProvider? services = null, ConnectorAtlasLinks? atlasLinks = null)
  {
    _hub = hub;
    _configService = configService;
    _pluginManager = pluginManager;
    _services = services;
    _atlasLinks = atlasLinks;
  }

  /// <summary>
  /// Subscribes on start and unsubscribes on stop with the same handlers, so a stopped service
  /// pushes nothing.
  /// </summary>
  public Task StartAsync(CancellationToken cancellationToken)
  {
    _configService.ConfigChanged += OnConfigChanged;
    _pluginManager.RoutesChanged += OnRoutesChanged;
    _pluginManager.StatusChanged += OnStatusChanged;
    
    if (_atlasLinks != null)
    {
      _atlasLinks.Changed += OnAtlasStatusChanged;
    }
    
    return Task.CompletedTask;
  }

  public Task StopAsync(CancellationToken cancellationToken)
  {
    _configService.ConfigChanged -= OnConfigChanged;
    _pluginManager.RoutesChanged -= OnRoutesChanged;
    _pluginManager.StatusChanged -= OnStatusChanged;
    
    if (_atlasLinks != null)
    {
      _atlasLinks.Changed -= OnAtlasStatusChanged;
    }
    
    return Task.CompletedTask;
  }

  private void OnAtlasStatusChanged(string atlasId)
  {
    // Every broadcast is a full Atlas list that every connected client re-renders, so
    // coalesce a burst into a single broadcast a fraction of a second later.
    if (Interlocked.Exchange(ref _atlasBroadcastPending, 1) != 0) return;

    _ = Task.Run(async () =>
    {
      await Task.Delay(StatusBroadcastDelay).ConfigureAwait(false);
      // Cleared before the broadcast so an event arriving while it runs schedules another one and
      // is not lost.
      Interlocked.Exchange(ref _atlasBroadcastPending, 0);
      try { BroadcastAtlases(); }
      catch { }
    });
  }

  private void BroadcastAtlases()
  {
    var services = _services;
    // Without a service provider the DTOs can't be built, so Atlas pushes are skipped.
    if (services == null) return;
    
    var dtos = _configService.Atlases.Select(a => Selravo.Connect.App.AtlasesAppEndpoints.Map(a, services)).ToList();
    _ = _hub.Clients.All.SendAsync("AtlasesChanged", new { atlases = dtos });
  }

  /// <summary>
  /// Config and route changes are broadcast immediately, without coalescing.
  /// </summary>
  private void OnConfigChanged(object? sender, EventArgs e) => Broadcast();
  private void OnRoutesChanged() => Broadcast();

  private void OnStatusChanged(string instanceId)
  {
    // Coalesce a burst of status notifications into one broadcast so every
    // connected client is not flooded with dozens of ConfigChanged events.
    if (Interlocked.Exchange(ref _statusBroadcastPending, 1) != 0) return;

    _ = Task.Run(async () =>
    {
      await Task.Delay(StatusBroadcastDelay).ConfigureAwait(false);
      Interlocked.Exchange(ref _statusBroadcastPending, 0);
      try { Broadcast(); }
      catch { }
    });
  }

  private void Broadcast()
  {
    // Sends every connector with its live status; a null AtlasIds list is sent as empty, which
    // means all Atlases.
    var connectors = _configService.Connectors.Select(c => new
    {
      c.Id,
      c.Alias,
      c.Name,
      c.Description,
      c.Type,
      c.Enabled,
      Status = _pluginManager.GetInstanceStatus(c.Id, c.Enabled),
      Atlases = c.AtlasIds ?? []
    });

    _ = _hub.Clients.All.SendAsync("ConfigChanged", new { connectors });
  }
}
