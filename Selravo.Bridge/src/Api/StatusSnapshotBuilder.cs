/*
 * Assembles a point-in-time status view for the API. It copies the worker's connection statuses,
 * the supervisor's plugin and unloading-context statuses, the dispatcher's pump statuses and the
 * optional atlas link status into DTOs. Each Build call queries every source afresh and one after
 * another, so sections may reflect slightly different moments.
 */
using Selravo.Bridge.Plugins;

namespace Selravo.Bridge.Api;

public sealed class StatusSnapshotBuilder
{
    private readonly BridgeWorker _worker;
    private readonly BridgeSupervisor _manager;
    private readonly EgressDispatcher _dispatcher;
    private readonly BridgeOptions _options;
    private readonly BridgeInstance _instance;
    /// <summary>
    /// Optional; when it is absent the snapshot's Atlas field is null.
    /// </summary>
    private readonly BridgeAtlasLink? _atlas;
    /// <summary>
    /// Captured when this builder is constructed and reported as the uptime start, so it marks
    /// process start only as far as the builder is created then.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public StatusSnapshotBuilder(
        BridgeWorker worker,
        BridgeSupervisor manager,
        EgressDispatcher dispatcher,
        Microsoft.Extensions.Options.IOptions<BridgeOptions> options,
        BridgeInstance instance,
        BridgeAtlasLink? atlas = null)
    {
        _worker = worker;
        _manager = manager;
        _dispatcher = dispatcher;
        _options = options.Value;
        _instance = instance;
        _atlas = atlas;
    }

    public HostInfoDto BuildHost()
    {
        // Version comes from the assembly that declares BridgeOptions and is null if that assembly
        // has none. Runtime is the .NET runtime version.
        return new HostInfoDto
        {
            BridgeId = _instance.Serial,
            DisplayName = _instance.Name,
            AtlasServerBaseUrl = _options.AtlasServerBaseUrl,
            ChannelCapacity = _options.ChannelCapacity,
            BackpressureMode = _options.BackpressureMode.ToString(),
            Version = typeof(BridgeOptions).Assembly.GetName().Version?.ToString(),
            Runtime = Environment.Version.ToString(),
            UptimeStartUtc = _startedUtc,
        };
    }

    public StatusSnapshotDto Build()
    {
        var connections = _worker.GetConnectionStatuses()
            .Select(c => new ConnectionStatusDto
            {
                Branch = c.Branch,
                Domain = c.Domain,
                SubscriptionCount = c.SubscriptionCount,
                State = c.State,
                HeldRows = c.HeldRows,
            }).ToArray();

        var plugins = _manager.GetStatuses()
            .Select(p => new PluginStatusDto
            {
                InstanceId = p.InstanceId,
                TypeName = p.TypeName,
                DirectoryName = p.DirectoryName,
                BindingVersion = p.BindingVersion,
                Status = p.Status,
                SubscriptionCount = p.SubscriptionCount,
            }).ToArray();

        var pumps = _dispatcher.GetStatuses()
            .Select(p => new PumpStatusDto
            {
                InstanceId = p.InstanceId,
                QueueDepth = p.QueueDepth,
                DroppedBatches = p.DroppedBatches,
                UnshippableBatches = p.UnshippableBatches,
            }).ToArray();

        // Name joins type and version, e.g. type "SqlSink" at version 3 gives "SqlSink v3".
        // Generation repeats the version, and InstanceId is left null.
        var unloading = _manager.GetUnloadStatuses()
            .Select(u => new UnloadingContextStatusDto
            {
                Name = $"{u.TypeName} v{u.Version}",
                AgeSeconds = u.AgeSeconds,
                InstanceId = null,
                Generation = u.Version,
                IsAlive = u.IsAlive,
            }).ToArray();

        return new StatusSnapshotDto
        {
            Host = BuildHost(),
            Connections = connections,
            Plugins = plugins,
            Pumps = pumps,
            UnloadingContexts = unloading,
            Atlas = _atlas?.Status,
        };
    }
}
