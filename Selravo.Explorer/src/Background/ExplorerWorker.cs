/*
 * Runs the Explorer's source lifecycle. On startup it loads source configuration, rebuilds the
 * source and module registries, builds the desired set of source records and has the supervisor
 * reconcile them before the background loop starts. Each desired record carries a SHA-256 hash of
 * that source's JSON config, so a changed config gives a different record. After startup, a
 * config-change handler rebuilds the registry, reconciles again and notifies UI clients, while
 * ExecuteAsync acts as a retry pump that wakes when the supervisor's earliest pending attempt is
 * due.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins;
using Selravo.Explorer.Hubs;
using Selravo.Explorer.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
namespace Selravo.Explorer.Background;

internal sealed class ExplorerWorker : BackgroundService
{
    private readonly IHubContext<AppHub, IAppHubClient> _appHub;
    private readonly SourceConfigService _configService;
    private readonly SourceRegistry _registry;
    private readonly SourceModuleRegistry _moduleRegistry;
    /// <summary>
    /// Modules registered through dependency injection; at startup they are concatenated with the
    /// modules the source host supplies to rebuild the module registry.
    /// </summary>
    private readonly IEnumerable<Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePluginModule> _diSourceModules;
    private readonly SourceSupervisor _supervisor;
    private readonly ExplorerSourceHost _sourceHost;
    private readonly PluginConnectionMonitor _connectionMonitor;
    private readonly Microsoft.Extensions.Logging.ILogger<ExplorerWorker> _logger;
    /// <summary>
    /// Optional; when null, every config hash is computed with a null host identity.
    /// </summary>
    private readonly IConfiguration? _configuration;

    public ExplorerWorker(
        IHubContext<AppHub, IAppHubClient> appHub,
        SourceConfigService configService,
        SourceRegistry registry,
        SourceModuleRegistry moduleRegistry,
        IEnumerable<Selravo.Explorer.Source.Abstractions.Interfaces.ISourcePluginModule> diSourceModules,
        SourceSupervisor supervisor,
        ExplorerSourceHost sourceHost,
        PluginConnectionMonitor connectionMonitor,
        Microsoft.Extensions.Logging.ILogger<ExplorerWorker> logger,
        IConfiguration? configuration = null)
    {
        _appHub = appHub;
        _configService = configService;
        _registry = registry;
        _moduleRegistry = moduleRegistry;
        _diSourceModules = diSourceModules;
        _supervisor = supervisor;
        _sourceHost = sourceHost;
        _connectionMonitor = connectionMonitor;
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// Everything before base.StartAsync runs before ExecuteAsync is launched, so host startup
    /// waits for the first reconcile. An exception from any of these steps propagates out of
    /// StartAsync before the change handler is attached.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();

        await _configService.InitializeAsync(cancellationToken);
        _registry.Rebuild(_configService.GetSourceRecords());
        _moduleRegistry.Rebuild(_diSourceModules.Concat(_sourceHost.GetModules()));

        var desired = BuildDesired();
        _logger.LogInformation("Explorer config loaded: {SourceCount} source(s), {EnabledCount} enabled",
            desired.Count, desired.Count(r => r.Enabled));

        await _supervisor.ReconcileAsync(desired, cancellationToken);

        sw.Stop();
        _logger.LogInformation("Explorer startup complete: reconciled {SourceCount} source(s) in {ElapsedMs} ms",
            desired.Count, sw.ElapsedMilliseconds);

        // The handler is attached only after the initial reconcile, so no config-change reconcile
        // runs alongside the startup one.
        _configService.ConfigChanged += OnConfigChanged;
        _connectionMonitor.Start();
        _sourceHost.StartHotReload();

        await base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Retry pump: it sleeps until the supervisor's earliest pending attempt, clamped to between 1
    /// and 30 seconds, then reconciles the whole desired set if that attempt is due. With nothing
    /// scheduled it still wakes every 30 seconds to check again.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var wakeAt = _supervisor.EarliestNextAttempt();
            var delay = !wakeAt.HasValue
                ? TimeSpan.FromSeconds(30)
                : wakeAt.Value - DateTimeOffset.UtcNow;

            // Clamp example: an attempt due in 45 s gives a 30 s wait; one due in 200 ms, or
            // already overdue with a negative delay, gives a 1 s wait.
            if (delay > TimeSpan.FromSeconds(30)) delay = TimeSpan.FromSeconds(30);
            if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The schedule is read again after the sleep because it may have changed while
            // waiting; a wake on the 30 s cap with nothing due does nothing.
            var due = _supervisor.EarliestNextAttempt();
            if (due is not null && due <= DateTimeOffset.UtcNow)
            {
                try
                {
                    await _supervisor.ReconcileAsync(BuildDesired(), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and the loop keeps going, so one failed reconcile
                    // does not end the background service.
                    _logger.LogError(ex, "Retry reconcile failed; the retry pump continues.");
                }
            }
        }
    }

    /// <summary>
    /// Hot reload stops before base.StopAsync cancels the stopping token and waits for the retry
    /// loop to exit.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await _sourceHost.StopHotReloadAsync();
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// If rebuilding the registry throws, both the reconcile and the UI broadcast are skipped.
    /// </summary>
    private void OnConfigChanged(object? sender, EventArgs e)
    {
        try
        {
            _registry.Rebuild(_configService.GetSourceRecords());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rebuild source registry after config change");
            return;
        }

        // Fire-and-forget: the reconcile and the broadcast run concurrently and are not tied to
        // the host's stopping token. Only faults are observed, and only by logging them.
        _ = _supervisor.ReconcileAsync(BuildDesired(), CancellationToken.None)
            .ContinueWith(_ => _logger.LogError(_.Exception, "Error reconciling sources after config change"),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

        _ = _appHub.Clients.All.UiReceiveSourcesChanged()
            .ContinueWith(_ => _logger.LogError(_.Exception, "Error broadcasting sources changed"),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Reads the records again on every call, so each reconcile sees the current config and freshly
    /// computed hashes.
    /// </summary>
    private IReadOnlyList<SourceRecord> BuildDesired() =>
        _configService.GetSourceRecords()
            .Select(v => new SourceRecord(v.Id, v.Name, v.Type, v.Enabled, ConfigHash(v.Id)))
            .ToList();

    private string ConfigHash(string id)
    {
        var config = _configService.GetSourceConfigJson(id);
        // The host identity is passed as a delegate, so it is computed only for sources whose auth
        // mode is Host.
        return ConfigHash(config, () => _configuration is null
            ? null
            : PulseConnection.HostIdentity(_configuration, "Explorer"));
    }

    /// <summary>
    /// An empty or null config hashes to an empty string. Only Host mode mixes the host identity in,
    /// so moving a Host-mode source to another host changes its hash and forces a redeploy.
    /// </summary>
    internal static string ConfigHash(JsonNode? config, Func<PulseHostIdentity?> hostIdentity)
    {
        var json = config?.ToJsonString();
        if (string.IsNullOrEmpty(json)) return string.Empty;

        var mode = AuthMode(config);
        var host = mode == ConnectionAuthMode.Host
            ? ConnectionAuthFingerprint.HostPart(mode, hostIdentity())
            : string.Empty;
        // The host part is joined with a newline only when it is non-empty, so other modes' hashes
        // depend on the JSON alone.
        var fingerprint = host.Length == 0 ? json : json + "\n" + host;
        // Example: a config {"Auth":{"Mode":"Host"}} with host part H hashes the JSON text, a
        // newline and H. The result is always 64 uppercase hex characters.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fingerprint));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Reads Auth.Mode using case-insensitive property names. A config or Auth value that is not a
    /// JSON object yields Off, because the lookup returns null.
    /// </summary>
    private static ConnectionAuthMode AuthMode(JsonNode? config)
    {
        var auth = Property(config, "Auth");
        var rawMode = Property(auth, "Mode");
        // A missing Mode means Off. A Mode that is present but not a string maps to -1, a value
        // outside the named modes.
        if (rawMode is not JsonValue modeValue || !modeValue.TryGetValue<string>(out var value))
            return rawMode is null ? ConnectionAuthMode.Off : (ConnectionAuthMode)(-1);

        return StoredConnectionAuthMode.Parse(value);
    }

    /// <summary>
    /// Case-insensitive lookup: if several keys differ only in case, the first in document order
    /// wins. A missing key or a non-object node gives null.
    /// </summary>
    private static JsonNode? Property(JsonNode? node, string name) =>
        node is JsonObject obj
            ? obj.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            : null;

    /// <summary>
    /// Removing the handler has no effect if StartAsync never attached it.
    /// </summary>
    public override void Dispose()
    {
        _configService.ConfigChanged -= OnConfigChanged;
        base.Dispose();
    }
}
