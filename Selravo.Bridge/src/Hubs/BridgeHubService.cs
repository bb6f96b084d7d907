/*
 * Hosted service that pushes two SignalR messages to every connected client. "StatusChanged"
 * carries a status snapshot and "ConfigChanged" carries the projected instances. Status goes out
 * every two seconds from a timer, and also on supervisor instance or runtime events and on atlas
 * link changes. Configuration goes out on each configuration reload and on instance changes.
 * StartAsync subscribes, StopAsync unsubscribes and pauses the timer, and DisposeAsync releases
 * the timer and the reload registration.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;
using Selravo.Bridge.Api;
using Selravo.Bridge.Plugins;

namespace Selravo.Bridge.Hubs;

public sealed class BridgeHubService : IHostedService, IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);

    private readonly IHubContext<BridgeHub> _hub;
    private readonly Selravo.Bridge.Plugins.BridgeSupervisor _manager;
    private readonly Func<StatusSnapshotDto> _buildSnapshot;
    private readonly InstanceProjector _projector;
    private readonly IConfiguration _configuration;
    private readonly ILogger<BridgeHubService> _log;
    private readonly BridgeAtlasLink? _atlas;

    private Timer? _timer;
    private IDisposable? _configurationReload;

    public BridgeHubService(
        IHubContext<BridgeHub> hub,
        Selravo.Bridge.Plugins.BridgeSupervisor manager,
        StatusSnapshotBuilder snapshots,
        InstanceProjector projector,
        IConfiguration configuration,
        ILogger<BridgeHubService> log,
        BridgeAtlasLink? atlas = null)
        : this(hub, manager, snapshots.Build, projector, configuration, log, atlas)
    {
    }

    /// <summary>
    /// Takes the snapshot source as a delegate; the public constructor passes snapshots.Build.
    /// </summary>
    internal BridgeHubService(
        IHubContext<BridgeHub> hub,
        Selravo.Bridge.Plugins.BridgeSupervisor manager,
        Func<StatusSnapshotDto> buildSnapshot,
        InstanceProjector projector,
        IConfiguration configuration,
        ILogger<BridgeHubService> log,
        BridgeAtlasLink? atlas = null)
    {
        _atlas = atlas;
        _hub = hub;
        _manager = manager;
        _buildSnapshot = buildSnapshot;
        _projector = projector;
        _configuration = configuration;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _manager.InstancesChanged += OnInstancesChanged;
        _manager.RuntimeChanged += OnRuntimeChanged;
        if (_atlas is not null)
            _atlas.Changed += BroadcastStatus;
        // ChangeToken.OnChange re-registers on every new reload token, so each reload broadcasts,
        // not just the first.
        _configurationReload = ChangeToken.OnChange(_configuration.GetReloadToken, BroadcastConfigChanged);
        // The first tick fires after one interval, not immediately. Timer callbacks run on the
        // thread pool, so they can overlap with event-driven broadcasts.
        _timer = new Timer(_ => BroadcastStatus(), null, TickInterval, TickInterval);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _manager.InstancesChanged -= OnInstancesChanged;
        _manager.RuntimeChanged -= OnRuntimeChanged;
        if (_atlas is not null)
            _atlas.Changed -= BroadcastStatus;
        _configurationReload?.Dispose();
        _configurationReload = null;
        // Only pauses the timer. The Timer object lives until DisposeAsync.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        _configurationReload?.Dispose();
        _configurationReload = null;
        if (_timer is not null)
        {
            await _timer.DisposeAsync().ConfigureAwait(false);
            _timer = null;
        }
    }

    private void OnInstancesChanged()
    {
        BroadcastStatus();
        BroadcastConfigChanged();
    }

    private void OnRuntimeChanged(string instanceId) => BroadcastStatus();

    private void BroadcastConfigChanged()
    {
        try
        {
            var instances = _projector.ProjectAll();
            // The send task is discarded, not awaited. The catch sees only synchronous failures
            // from ProjectAll or the call itself, not faults in the send.
            _ = _hub.Clients.All.SendAsync("ConfigChanged", new { instances });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "BridgeHub ConfigChanged broadcast failed.");
        }
    }

    private void BroadcastStatus()
    {
        try
        {
            var snapshot = _buildSnapshot();
            // Same fire-and-forget pattern. Clients receive an object whose single property is
            // snapshot.
            _ = _hub.Clients.All.SendAsync("StatusChanged", new { snapshot });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "BridgeHub StatusChanged broadcast failed.");
        }
    }
}
